using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Support.V7.App;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Shown instead of the main screen while the app is disabled on the back end.
	/// </summary>
	[Activity (Label = "@string/app_name", ConfigurationChanges = ConfigChanges.Orientation |
		ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class DisabledAppActivity : AppCompatActivity
	{
		private const string TAG = "DisabledAppActivity";

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.DisabledApp);
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			AppCore.Analytics.SendScreenView ("Disabled");
		}

		/// <summary>
		/// Refreshes the current app info from the back end when the phone is online.
		/// </summary>
		public static async Task UpdateAppInfo (Activity activity)
		{
			var connManager = (ConnectivityManager)activity.GetSystemService (Context.ConnectivityService);
			NetworkInfo netInfo = connManager == null ? null : connManager.ActiveNetworkInfo;
			if (netInfo == null || !netInfo.IsConnected) {
				TraceLog.Verbose (TAG, "Offline, not updating app info");
				return;
			}

			await AppInfoCache.UpdateAppInfo (false);
		}
	}
}
