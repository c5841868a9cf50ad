/*
 * Keeps the tenant list in SQLite and the chosen tenant's id in the preferences.
 * RefreshTenantsAsync replaces the table with the back end's list, and CurrentTenant looks the
 * stored id up in the table. ScheduleDownloadSplash starts a download of a tenant's splash image,
 * then records the saved file name and its url in the preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SQLite;
using GaldaLin.TouchApp.Viewer.API;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class TenantDB
	{
		private const string TAG = "TenantDB";
		private const string KEY_CURRENT_TENANT = "current_tenant_id";
		public const string KEY_SPLASH_LOCATION = "tenant_splash_Location";
		public const string KEY_SPLASH_URL = "current_splash_url";

		private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds (60) };

		private readonly SQLiteConnection _db;

		public TenantDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<Tenant> ();
		}

		// The chosen tenant's id is kept in the preferences; the tenant itself comes from the table.
		public Tenant CurrentTenant {
			get {
				int id;
				// These all give no current tenant: a missing key, the empty string written when
				// null is set, or an id no longer in the table.
				if (!int.TryParse (PersistentLayer.Instance.GetString (KEY_CURRENT_TENANT, null), out id))
					return null;
				return _db.Table<Tenant> ().Where (t => t.Id == id).FirstOrDefault ();
			}
			set {
				PersistentLayer.Instance.Edit ().PutString (KEY_CURRENT_TENANT, value == null ? string.Empty : value.Id.ToString ()).Commit ();
			}
		}

		public List<Tenant> GetTenants ()
		{
			return _db.Table<Tenant> ().OrderBy (t => t.Id).ToList ();
		}

		// Replaces the stored tenants with the back end's; the stored list when that fails.
		public async Task<List<Tenant>> RefreshTenantsAsync ()
		{
			try {
				List<Tenant> tenants = await ANApi.FetchTenantsAsync (AppCore.CurrentAppInfo.AppId);
				// Delete and insert run in one transaction, so a failed insert rolls back and the
				// old list stays.
				_db.RunInTransaction (() => {
					_db.DeleteAll<Tenant> ();
					_db.InsertAll (tenants);
				});
				TraceLog.Verbose (TAG, "Stored {0} tenants", tenants.Count);
			} catch (Exception e) {
				TraceLog.Warn (TAG, "{0} while refreshing tenants - {1}", e.GetType ().Name, e.Message);
			}
			return GetTenants ();
		}

		public void ScheduleDownloadSplash (Tenant tenant)
		{
			if (tenant == null || string.IsNullOrWhiteSpace (tenant.SplashUrl))
				return;
			// Not awaited, so the caller returns at once; DownloadSplashAsync logs its own
			// failures.
			DownloadSplashAsync (tenant.Id, tenant.SplashUrl);
		}

		private async void DownloadSplashAsync (int tenantId, string url)
		{
			try {
				TraceLog.Verbose (TAG, "Downloading splash {0}", url);
				byte[] data = await Task.Run (() => _client.GetByteArrayAsync (url));
				string ext = Path.GetExtension (new Uri (url).AbsolutePath);
				// For tenant 7 and a url ending in /img/splash.png, the file is
				// tenant_splash_7.png. Without an extension, it is tenant_splash_7.
				string name = $"tenant_splash_{tenantId}{ext}";
				FileSys fileSys = AppCore.FileSys;
				await Task.Run (() => fileSys.WriteAllBytes (name, data));
				PersistentLayer.Instance.Edit ()
					.PutString (KEY_SPLASH_LOCATION, name)
					.PutString (KEY_SPLASH_URL, url)
					.Commit ();
				TraceLog.Verbose (TAG, "Splash saved as {0}", name);
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, nameof (ScheduleDownloadSplash));
			}
		}
	}
}
