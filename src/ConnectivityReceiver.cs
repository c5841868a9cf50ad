/*
 * Tracks whether the device is online and passes each change to the main and footer web view
 * clients' IsConnected and to the listener. Android broadcasts drive it through OnReceive, but
 * SetNetworkAvailability can also be called directly, and either way only a real change is passed
 * on. The isRegistered flag makes repeated RegisterSelf or UnregisterSelf calls do nothing.
 */
using Android.Content;
using Android.Net;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Follows the phone's network and tells the web view clients and the listener when it comes
	/// or goes.
	/// </summary>
	public class ConnectivityReceiver : BroadcastReceiver
	{
		private const string TAG = "ConnectivityReceiver";

		private bool isOnline;
		private bool isRegistered = false;
		private readonly IConnectivityListener listener;
		private readonly DelegatingWebViewClient webViewClient;
		private readonly FooterWebViewClient footerWebViewClient;

		public ConnectivityReceiver (bool online, IConnectivityListener listener,
			DelegatingWebViewClient webViewClient, FooterWebViewClient footerWebViewClient)
		{
			isOnline = online;
			this.listener = listener;
			this.webViewClient = webViewClient;
			this.footerWebViewClient = footerWebViewClient;
		}

		public void RegisterSelf (Context context)
		{
			if (isRegistered)
				return;
			context.RegisterReceiver (this, new IntentFilter (ConnectivityManager.ConnectivityAction));
			isRegistered = true;
		}

		public void UnregisterSelf (Context context)
		{
			if (!isRegistered)
				return;
			context.UnregisterReceiver (this);
			isRegistered = false;
		}

		public override void OnReceive (Context context, Intent intent)
		{
			var connManager = (ConnectivityManager)context.GetSystemService (Context.ConnectivityService);
			NetworkInfo netInfo = connManager == null ? null : connManager.ActiveNetworkInfo;
			// Connecting counts as online; a missing manager or no active network counts as
			// offline.
			SetNetworkAvailability (netInfo != null && netInfo.IsConnectedOrConnecting);
		}

		public void SetNetworkAvailability (bool online)
		{
			// Repeated broadcasts with the same state are ignored, so targets see only
			// transitions, starting from the value given to the constructor.
			if (online == isOnline)
				return;

			isOnline = online;
			TraceLog.Info (TAG, "Network is now {0}", online ? "available" : "unavailable");

			if (webViewClient != null)
				webViewClient.IsConnected = online;
			if (footerWebViewClient != null)
				footerWebViewClient.IsConnected = online;
			if (listener != null)
				listener.ConnectivityChanged (online);
		}
	}
}
