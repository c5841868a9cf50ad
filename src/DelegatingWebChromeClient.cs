/*
 * Bridges the web view's chrome callbacks to its activity. Progress and full-screen views become
 * events; a full-screen view is added to videoLayout together with its callback and both are
 * undone in OnHideCustomView, with at most one such view at a time. Window creation, file choosing
 * and geolocation prompts go to the callback properties when set and otherwise to the
 * WebChromeClient defaults, except the older file chooser, which cancels the upload.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Chrome client that raises events for progress and full screen views, and hands windows,
	/// file choosers and geolocation prompts to the callbacks its activity sets.
	/// </summary>
	public class DelegatingWebChromeClient : WebChromeClient
	{
		private const string TAG = "DelegatingWebChromeClient";

		private readonly FrameLayout videoLayout;
		/// <summary>
		/// Non-null exactly while a full-screen view sits in videoLayout; IsCustomViewShowing reads
		/// it.
		/// </summary>
		private View customView;
		/// <summary>
		/// Kept so the web view can be told, once, that the view was closed.
		/// </summary>
		private ICustomViewCallback customViewCallback;

		public event EventHandler<WebViewProgressEventArgs> ProgressChanged;
		public event EventHandler<ViewEventArgs> CustomViewShown;
		public event EventHandler CustomViewHidden;

		public Func<WebView, bool, bool, Message, bool> OnCreateWindowCallback { get; set; }
		public Action<IValueCallback, Java.Lang.String, Java.Lang.String> OpenFileChooserCallBack { get; set; }
		public Func<WebView, IValueCallback, FileChooserParams, bool> OnFileChooserCallBack { get; set; }
		public Action<DelegatingWebChromeClient, string, GeolocationPermissions.ICallback> GeolocationPermissionsShowPrompt { get; set; }
		public Action<DelegatingWebChromeClient> GeolocationPermissionsHidePrompt { get; set; }

		public bool IsCustomViewShowing {
			get { return customView != null; }
		}

		public DelegatingWebChromeClient (FrameLayout videoLayout)
		{
			this.videoLayout = videoLayout;
		}

		public override void OnProgressChanged (WebView view, int newProgress)
		{
			base.OnProgressChanged (view, newProgress);
			ProgressChanged?.Invoke (this, new WebViewProgressEventArgs (newProgress));
		}

		public override void OnShowCustomView (View view, ICustomViewCallback callback)
		{
			if (customView != null) {
				TraceLog.Warn (TAG, "A custom view is already showing, refusing another");
				// The refused view is reported hidden at once so the page does not wait on it.
				callback.OnCustomViewHidden ();
				return;
			}

			TraceLog.Verbose (TAG, "Showing custom view");
			customView = view;
			customViewCallback = callback;
			videoLayout.AddView (view);
			videoLayout.Visibility = ViewStates.Visible;
			CustomViewShown?.Invoke (this, new ViewEventArgs (view));
		}

		public override void OnHideCustomView ()
		{
			// A hide with nothing showing does nothing and raises no event.
			if (customView == null)
				return;

			TraceLog.Verbose (TAG, "Hiding custom view");
			videoLayout.RemoveView (customView);
			videoLayout.Visibility = ViewStates.Gone;
			customView = null;

			// customView is already null, so a hide re-entered from OnCustomViewHidden returns at
			// once; clearing the field as well makes the callback run only once.
			ICustomViewCallback callback = customViewCallback;
			customViewCallback = null;
			if (callback != null)
				callback.OnCustomViewHidden ();

			CustomViewHidden?.Invoke (this, EventArgs.Empty);
		}

		public override bool OnCreateWindow (WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
		{
			// Without a callback the base method is used, which returns false and so opens no new
			// window.
			if (OnCreateWindowCallback == null)
				return base.OnCreateWindow (view, isDialog, isUserGesture, resultMsg);
			return OnCreateWindowCallback (view, isDialog, isUserGesture, resultMsg);
		}

		// Called by web views older than Lollipop, which have no OnShowFileChooser.
		public void OpenFileChooser (IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
		{
			if (OpenFileChooserCallBack == null) {
				TraceLog.Warn (TAG, "No file chooser callback set, cancelling the upload");
				// A null value ends the request as cancelled, so the page is not left waiting for
				// a file.
				uploadMsg.OnReceiveValue (null);
				return;
			}
			OpenFileChooserCallBack (uploadMsg, acceptType, capture);
		}

		public override bool OnShowFileChooser (WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
		{
			// The callback's return tells the web view whether it will answer filePathCallback
			// later.
			if (OnFileChooserCallBack == null)
				return base.OnShowFileChooser (webView, filePathCallback, fileChooserParams);
			return OnFileChooserCallBack (webView, filePathCallback, fileChooserParams);
		}

		public override void OnGeolocationPermissionsShowPrompt (string origin, GeolocationPermissions.ICallback callback)
		{
			if (GeolocationPermissionsShowPrompt == null) {
				// Without a handler from the activity the base prompt handling is used.
				base.OnGeolocationPermissionsShowPrompt (origin, callback);
				return;
			}
			GeolocationPermissionsShowPrompt (this, origin, callback);
		}

		public override void OnGeolocationPermissionsHidePrompt ()
		{
			if (GeolocationPermissionsHidePrompt == null) {
				base.OnGeolocationPermissionsHidePrompt ();
				return;
			}
			GeolocationPermissionsHidePrompt (this);
		}
	}
}
