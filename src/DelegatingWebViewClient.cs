/*
 * Turns WebViewClient callbacks into C# events for page start and finish, load errors and
 * certificate errors, each logged before it is raised. RaisePageFinished and RaiseConnectionNeeded
 * are protected so a subclass can raise the same events itself, with cache requests attached to a
 * finish or when a page needs the network. IsConnected and HardRefresh are only stored here for
 * others to set and read.
 */
using System;
using System.Collections.Concurrent;
using Android.Graphics;
using Android.Net.Http;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Web view client that turns the web view's callbacks into events.
	/// </summary>
	public class DelegatingWebViewClient : WebViewClient
	{
		private const string TAG = "DelegatingWebViewClient";

		public event EventHandler<WebViewPageStartedEventArgs> PageStarted;
		public event EventHandler<WebViewLoadedEventArgs> PageFinished;
		public event EventHandler<WebViewErrorEventArgs> ReceivedError;
		public event EventHandler<WebViewPageSSLErrorEventArgs> PageSSLError;
		public event EventHandler<WebViewUrlEventArgs> ConnectionNeeded;

		public bool IsConnected { get; set; }
		/// <summary>
		/// Set while the user asked for a reload, so nothing is served from the offline cache.
		/// </summary>
		public bool HardRefresh { get; set; }

		public override void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
			base.OnPageStarted (view, url, favicon);
			TraceLog.Verbose (TAG, "Page started: {0}", url);
			PageStarted?.Invoke (this, new WebViewPageStartedEventArgs (url));
		}

		public override void OnPageFinished (WebView view, string url)
		{
			base.OnPageFinished (view, url);
			// A plain finish carries no cache requests; only a subclass passing its own bag
			// attaches any.
			RaisePageFinished (view, url, null);
		}

		public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
		{
			// The older error overload, which reports an error code and the failing URL.
			base.OnReceivedError (view, errorCode, description, failingUrl);
			TraceLog.Warn (TAG, "Error {0} ({1}) loading {2}", errorCode, description, failingUrl);
			ReceivedError?.Invoke (this, new WebViewErrorEventArgs (view, failingUrl, description));
		}

		public override void OnReceivedSslError (WebView view, SslErrorHandler handler, SslError error)
		{
			// The page is never shown with a bad certificate.
			handler.Cancel ();
			// Handlers receive the SslError, which says which check failed and for which URL.
			TraceLog.Warn (TAG, "SSL error {0} on {1}", error.PrimaryError, error.Url);
			PageSSLError?.Invoke (this, new WebViewPageSSLErrorEventArgs (view, error));
		}

		/// <summary>
		/// A concurrent bag lets several threads add requests at once while a page loads.
		/// </summary>
		protected void RaisePageFinished (WebView view, string url, ConcurrentBag<BaseCacheRequest> cacheRequest)
		{
			TraceLog.Verbose (TAG, "Page finished: {0}", url);
			PageFinished?.Invoke (this, new WebViewLoadedEventArgs (view, url, cacheRequest));
		}

		protected void RaiseConnectionNeeded (string url)
		{
			ConnectionNeeded?.Invoke (this, new WebViewUrlEventArgs (url));
		}
	}
}
