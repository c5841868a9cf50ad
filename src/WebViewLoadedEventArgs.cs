using System;
using System.Collections.Concurrent;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewLoadedEventArgs : EventArgs
	{
		public WebView WebView { get; private set; }
		public string Url { get; private set; }
		/// <summary>
		/// Urls requested while the page loaded that should be (re)cached; null when the client
		/// does not cache.
		/// </summary>
		public ConcurrentBag<BaseCacheRequest> CacheRequest { get; private set; }

		public WebViewLoadedEventArgs (WebView webView, string url, ConcurrentBag<BaseCacheRequest> cacheRequest)
		{
			WebView = webView;
			Url = url;
			CacheRequest = cacheRequest;
		}
	}
}
