/*
 * Settings screen. A toggle writes the offline cache switch straight to Cache.Instance. In a
 * multi-tenant app, a list shows the stored tenants at once and then the back end's list once the
 * refresh completes. Picking a tenant makes it current, flags the main web view for a refresh in
 * the preferences and closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// The offline cache switch and, in a multi-tenant app, the choice of tenant.
	/// </summary>
	[Activity (Label = "Settings", ParentActivity = typeof(MainActivity), ConfigurationChanges = ConfigChanges.Orientation |
		ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class SettingsActivity : AppCompatActivity
	{
		private const string TAG = "SettingsActivity";

		private ListView lstTenant;
		private List<Tenant> tenants = new List<Tenant> ();

		/// <summary>
		/// This is async void, so the tenant refresh finishes after OnCreate returns. Its errors
		/// are logged here because no caller could catch them.
		/// </summary>
		protected override async void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.Settings);

			ToggleButton tglBtnCache = FindViewById<ToggleButton> (Resource.Id.tglBtnCache);
			tglBtnCache.Checked = Cache.Instance.Enabled;
			tglBtnCache.CheckedChange += CacheToggled;

			lstTenant = FindViewById<ListView> (Resource.Id.lstTenant);
			if (!AppCore.IsMulti) {
				lstTenant.Visibility = ViewStates.Gone;
				return;
			}

			lstTenant.ItemClick += TenantClick;
			ShowTenants (AppCore.TenantDB.GetTenants ());
			try {
				ShowTenants (await AppCore.TenantDB.RefreshTenantsAsync ());
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, nameof(OnCreate));
			}
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			AppCore.Analytics.SendScreenView ("Settings");
		}

		private void CacheToggled (object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			TraceLog.Info (TAG, "Offline cache {0}", e.IsChecked ? "enabled" : "disabled");
			Cache.Instance.Enabled = e.IsChecked;
			AppCore.Analytics.SendEvent ("Settings", "Cache", e.IsChecked ? "On" : "Off");
		}

		private void ShowTenants (List<Tenant> list)
		{
			// The refresh may complete after the user has left. A finishing activity or a null
			// list leaves the shown list unchanged.
			if (IsFinishing || list == null)
				return;
			tenants = list;
			lstTenant.Adapter = new ArrayAdapter<string> (this, global::Android.Resource.Layout.SimpleListItem1,
				tenants.Select (t => t.Name).ToList ());
		}

		private void TenantClick (object sender, AdapterView.ItemClickEventArgs e)
		{
			// e.Position indexes tenants, the same list the adapter was built from, so positions
			// match.
			Tenant tenant = tenants [e.Position];
			TraceLog.Info (TAG, "Switching to tenant {0} {1}", tenant.Id, tenant.Name);

			AppCore.TenantDB.CurrentTenant = tenant;
			AppCore.Analytics.SetTenant (tenant.Id);
			PersistentLayer.Instance.Edit ().PutBool ("KEY_WEBVIEW_REFRESH", true).Commit ();
			Finish ();
		}
	}
}
