/*
 * Event data for a failed web view load: the view, the url that failed and the error description,
 * all fixed at construction.
 */
using System;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewErrorEventArgs : EventArgs
	{
		public WebView WebView { get; private set; }
		public string FailingUrl { get; private set; }
		public string Description { get; private set; }

		public WebViewErrorEventArgs (WebView webView, string failingUrl, string description)
		{
			WebView = webView;
			FailingUrl = failingUrl;
			Description = description;
		}
	}
}
