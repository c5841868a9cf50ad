/*
 * Routes taps on footer links. A native link with the camera action opens PhotoPreviewActivity and
 * passes it the full url. Any other native action is only logged. Every other link loads in the
 * activity's main view. IsLoaded follows the last page load: true when a page finishes, false on
 * an error.
 */
using Android.Content;
using Android.Webkit;
using GaldaLin.TouchApp.Footer;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Client of the footer: native links start the app's own screens, other links open in the
	/// main web view.
	/// </summary>
	public class FooterWebViewClient : DelegatingWebViewClient
	{
		private const string TAG = "FooterWebViewClient";
		private const string ACTION_CAMERA = "camera";

		private readonly MainActivity activity;

		public bool IsLoaded { get; set; }

		public FooterWebViewClient (MainActivity activity)
		{
			this.activity = activity;
		}

		public override void OnPageFinished (WebView view, string url)
		{
			IsLoaded = true;
			base.OnPageFinished (view, url);
		}

		public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
		{
			IsLoaded = false;
			base.OnReceivedError (view, errorCode, description, failingUrl);
		}

		public override bool ShouldOverrideUrlLoading (WebView view, string url)
		{
			if (FooterNativeUri.IsNativeUri (url)) {
				FooterNativeUri nativeUri = FooterNativeUri.Parse (url);
				if (nativeUri.Action == ACTION_CAMERA) {
					Intent i = new Intent (activity, typeof(PhotoPreviewActivity));
					i.PutExtra ("url", url);
					activity.StartActivity (i);
				} else {
					TraceLog.Warn (TAG, "Ignoring unknown native action {0}: {1}", nativeUri.Action, url);
				}
				// Unknown actions also return true, so the footer view never tries to load a
				// native link itself.
				return true;
			}

			TraceLog.Verbose (TAG, "Opening footer link in the main view: {0}", url);
			activity.LoadUrl (url);
			// The footer keeps its own page; only the main view navigates.
			return true;
		}
	}
}
