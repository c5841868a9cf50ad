/*
 * Shows an error screen whose text, image and buttons come from values held in the fragment's
 * Arguments bundle. Callers create it with NewInstance, which supplies the bundle that every
 * accessor reads, and then call SetupForWebViewError, SetupForSSLError or SetArgumentValues. Those
 * methods write the bundle and, if the view already exists, redraw it. OnCreateView inflates the
 * layout, applies the stored state through SetupUI and wires the buttons. The buttons call back
 * into the hosting MainActivity or open the failing URL in another app.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Fragment that displays an error prompt with buttons to refresh, open in browser or return 
	/// to the home page
	/// </summary>
	public class ErrorPromptFragment : Fragment
	{
		private const string TAG = "ErrorPrompt";

		/// <summary>
		/// These are the keys under which the error state is stored in the Arguments bundle.
		/// </summary>
		protected static class BundleState
		{
			public const string Prompt = "prompt";
			public const string ErrorType = "errType";
			public const string ErrorUrl = "errUrl";
		}

		/// <summary>
		/// Gets the prompt to display
		/// </summary>
		/// <value>The prompt.</value>
		public string Prompt { get { return Arguments.GetString(BundleState.Prompt); } }
		/// <summary>
		/// Gets the type of the error.
		/// </summary>
		/// <value>The type of the error.</value>
		public ErrorPromptType ErrorType { get { return (ErrorPromptType)Arguments.GetInt(BundleState.ErrorType); } }
		/// <summary>
		/// Gets the optional url 
		/// </summary>
		/// <value>The error URL.</value>
		public string ErrorUrl { get { return Arguments.GetString(BundleState.ErrorUrl); } }

		/// <summary>
		/// Returns a new instance of this fragment
		/// </summary>
		/// <returns>The instance.</returns>
		public static ErrorPromptFragment NewInstance ()
		{
			// Arguments must not be null, because every property and SetArgumentValues use it
			// directly.
			return new ErrorPromptFragment { Arguments = new Bundle () };
		}

		/// <summary>
		/// Raises the create view event.
		/// </summary>
		/// <param name="inflater">Inflater.</param>
		/// <param name="container">Container.</param>
		/// <param name="savedInstanceState">Saved instance state.</param>
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View ret = inflater.Inflate (Resource.Layout.ErrorPrompt, container, false);
			// SetupUI only sets text, image and visibility, so it can run before the click
			// handlers are attached.
			SetupUI (ret);

			Button btnRefresh = ret.FindViewById<Button> (Resource.Id.btnRefresh);
			Button btnHome = ret.FindViewById<Button> (Resource.Id.btnHome);
			Button btnOpenBrowser = ret.FindViewById<Button> (Resource.Id.btnOpenBrowser);

			// Handlers are attached to each newly inflated view. Later redraws through SetupUI add
			// none.
			btnRefresh.Click += RefreshClick;
			btnHome.Click += HomeClick;
			btnOpenBrowser.Click += OpenBrowserClick;


			return ret;
		}

		private void SetupUI (View v)
		{
			if (v == null) {
				return;
			}
			TextView promptText = v.FindViewById<TextView> (Resource.Id.txtErrorPrompt);
			ImageView promptImage = v.FindViewById<ImageView> (Resource.Id.imgErrorLogo);

			Button btnRefresh = v.FindViewById<Button> (Resource.Id.btnRefresh);
			Button btnHome = v.FindViewById<Button> (Resource.Id.btnHome);
			Button btnOpenBrowser = v.FindViewById<Button> (Resource.Id.btnOpenBrowser);

			promptText.Text = Prompt;

			// All three buttons are hidden first, so each case shows at most one of them; for
			// example, an SSL error with no stored URL shows none.
			btnRefresh.Visibility = btnHome.Visibility = btnOpenBrowser.Visibility = ViewStates.Gone;
			switch (ErrorType) {
			case ErrorPromptType.NoConnection:
				btnRefresh.Visibility = ViewStates.Visible;
				promptImage.SetImageResource (Resource.Drawable.no_wifi);
				break;
			case ErrorPromptType.SSL:
				promptImage.SetImageResource (Resource.Drawable.ssl_lock_error);
				// The browser button appears only when a URL was stored, because its click handler
				// parses ErrorUrl.
				if (ErrorUrl != null) {
					btnOpenBrowser.Visibility = ViewStates.Visible;
				}
				break;
			// General errors, and any other type, show the home button.
			default:
				btnHome.Visibility = ViewStates.Visible;
				promptImage.SetImageResource (Resource.Drawable.red_warning);
				break;
			}
		}

		/// <summary>
		/// This requires the hosting activity to be a MainActivity, as do RefreshClick and Dismiss.
		/// </summary>
		protected void HomeClick (object sender, EventArgs e)
		{
			(Activity as MainActivity).LoadHomePage ();
		}

		protected void RefreshClick (object sender, EventArgs e)
		{
			(Activity as MainActivity).ReloadPage ();
		}

		protected void OpenBrowserClick (object sender, EventArgs e)
		{
			try {
				Intent i = new Intent (Intent.ActionView);
				// The button is visible only when ErrorUrl was stored, which happens through
				// SetupForSSLError.
				i.SetData (global::Android.Net.Uri.Parse (ErrorUrl));
				StartActivity (i);
			} catch (ActivityNotFoundException) {
				Toast.MakeText (Activity, "No App Found to handle link", ToastLength.Long).Show ();
				TraceLog.Warn (TAG, "Unable to find an app to open link: {0}", ErrorUrl);
			}
		}

		public void SetupForWebViewError (WebViewErrorEventArgs args, bool hasConnection=true)
		{
			Uri uri;
			// When the failing URL is not absolute, the prompt shows the raw string; an absolute
			// URL is reduced to its host.
			string loadHost = args.FailingUrl;
			if (Uri.TryCreate (args.FailingUrl, UriKind.Absolute, out uri)) {
				loadHost = uri.Host;
			}
			ErrorPromptType errType = ErrorPromptType.General;
			string prompt;

			// Without a connection, the no-connection text is used and the host is not shown.
			if (hasConnection) {
				errType = ErrorPromptType.General;
				prompt = args.WebView.Resources.GetString (Resource.String.err_prompt_general, loadHost);
			} else {
				errType = ErrorPromptType.NoConnection;
				prompt = args.WebView.Resources.GetString (Resource.String.err_prompt_no_conn_or_data);
			}
			// No URL is passed, so any URL stored by an earlier SSL error is removed.
			SetArgumentValues (errType, prompt);
		}

		public void SetupForSSLError (WebViewPageSSLErrorEventArgs sslErrorArgs)
		{
			// This placeholder host is used when the SSL error URL cannot be parsed.
			String host = "<UNKNOWN>";
			Uri uri;

			if (Uri.TryCreate (sslErrorArgs.SslError.Url, UriKind.Absolute, out uri)) {
				host = uri.Host;
			}
			string prompt = sslErrorArgs.WebView.Resources.GetString (Resource.String.err_prompt_ssl, host);
			// The raw URL is stored so that the open-in-browser button can appear.
			SetArgumentValues (ErrorPromptType.SSL, prompt, sslErrorArgs.SslError.Url);
		}

		public void SetArgumentValues (ErrorPromptType errType, string prompt, string url = null)
		{
			Arguments.PutInt (BundleState.ErrorType, (int)errType);
			Arguments.PutString (BundleState.Prompt, prompt);
			// A null URL removes the key, so an earlier URL can't bring back the browser button.
			if (url != null) {
				Arguments.PutString (BundleState.ErrorUrl, url);
			} else {
				Arguments.Remove (BundleState.ErrorUrl);
			}
			// View is null until OnCreateView runs, and OnCreateView then applies the stored
			// values itself.
			if (View != null) {
				SetupUI (View);
			}
		}

		protected void Dismiss ()
		{
			(Activity as MainActivity).RemoveFragment (this);
		}
	}
}
