using System.Collections.Concurrent;
using System.Threading;
using Android.Net.Http;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Main web view client: online it notes each requested url for the offline cache, offline it
	/// answers from the cache.
	/// </summary>
	public class InterceptingWebClient : DelegatingWebViewClient
	{
		private const string TAG = "InterceptingWebClient";

		// Requests may arrive off the UI thread, so the bag is swapped atomically.
		private ConcurrentBag<BaseCacheRequest> cacheRequests = new ConcurrentBag<BaseCacheRequest> ();

		public InterceptingWebClient (bool isConnected)
		{
			IsConnected = isConnected;
		}

		public override WebResourceResponse ShouldInterceptRequest (WebView view, IWebResourceRequest request)
		{
			if (!Cache.Instance.Enabled)
				return null;

			string url = request.Url.ToString ();
			if (IsConnected) {
				if (!HardRefresh)
					cacheRequests.Add (new BaseCacheRequest (url));
				return null;
			}

			WebResourceResponse response = HardRefresh ? null : Cache.Instance.GetResponse (url);
			if (response == null) {
				TraceLog.Info (TAG, "No cached copy of {0}", url);
				RaiseConnectionNeeded (url);
				return null;
			}

			TraceLog.Verbose (TAG, "Serving {0} from the cache", url);
			return response;
		}

		public override void OnPageFinished (WebView view, string url)
		{
			var requests = Interlocked.Exchange (ref cacheRequests, new ConcurrentBag<BaseCacheRequest> ());
			RaisePageFinished (view, url, requests);
		}

		public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
		{
			// A failed load leaves nothing worth caching.
			Interlocked.Exchange (ref cacheRequests, new ConcurrentBag<BaseCacheRequest> ());
			base.OnReceivedError (view, errorCode, description, failingUrl);
		}

		public override void OnReceivedSslError (WebView view, SslErrorHandler handler, SslError error)
		{
			Interlocked.Exchange (ref cacheRequests, new ConcurrentBag<BaseCacheRequest> ());
			base.OnReceivedSslError (view, handler, error);
		}
	}
}
