// Stand-in for Android's WebView (stubs/Mono.Android): loads pages over HttpClient and keeps their links for the phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net.Http;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Webkit
{
	public class WebView : View
	{
		private const string TAG = "WebView";
		/// <summary>
		/// No cookies are kept or sent, unlike Android's WebView, whose CookieManager accepts and
		/// stores them by default.
		/// </summary>
		static readonly HttpClient Http = new HttpClient (new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds (10) };
		static readonly HttpClient TrustingHttp = new HttpClient (new HttpClientHandler {
			UseCookies = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { Timeout = TimeSpan.FromSeconds (10) };

		WebViewClient client;
		WebChromeClient chrome;
		IDownloadListener downloadListener;
		readonly List<Page> history = new List<Page> ();
		int index = -1, generation;
		string lastRequested;
		readonly HashSet<string> trustedHosts = new HashSet<string> ();
		GeolocationPermissions.ICallback pendingGeolocation;

		class Page { public string Url, OriginalUrl, Title, Html; public List<string> Links = new List<string> (); }

		public WebView (Context context) : base (context) { }
		public WebView (Context context, IAttributeSet attrs) : base (context, attrs) { }
		public WebView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle) { }

		public WebSettings Settings { get; } = new WebSettings ();
		Page Current => index >= 0 && index < history.Count ? history [index] : null;
		public string Url => Current?.Url;
		public string OriginalUrl => Current?.OriginalUrl;
		public string Title => Current?.Title;
		public int ScrollY { get; set; }
		public bool NetworkAvailable { get; private set; } = true;
		// For the phone: the absolute targets of the page's <a href> links, and the page itself.
		public IReadOnlyList<string> Links => Current?.Links ?? new List<string> ();
		public string Html => Current?.Html;
		public WebViewClient WebViewClient => client;
		public WebChromeClient WebChromeClient => chrome;

		public string Name {
			get {
				string name = Id != NoId ? Platform.ResourceName ("Id", Id) : null;
				return name ?? GetType ().Name;
			}
		}

		public override string Describe () => base.Describe () + $" url={Url ?? "none"} title=\"{Title}\" links={Links.Count}";

		public void SetWebViewClient (WebViewClient c) => client = c;
		public void SetWebChromeClient (WebChromeClient c) => chrome = c;
		public void SetDownloadListener (IDownloadListener l) => downloadListener = l;
		/// <summary>
		/// These four only log, unlike Android, where they pause or resume the page's work and its
		/// JavaScript timers.
		/// </summary>
		public void OnPause () => Log.V (TAG, $"{Name} paused");
		public void OnResume () => Log.V (TAG, $"{Name} resumed");
		public void PauseTimers () => Log.V (TAG, $"{Name} timers paused");
		public void ResumeTimers () => Log.V (TAG, $"{Name} timers resumed");

		public void SetNetworkAvailable (bool available)
		{
			NetworkAvailable = available;
			Platform.Show ($"page: {Name} navigator.onLine={available.ToString ().ToLowerInvariant ()}");
		}

		/// <summary>
		/// The script is only shown. Nothing runs and resultCallback is never called, unlike
		/// Android, which runs the script in the page and passes its result to the callback.
		/// </summary>
		public void EvaluateJavascript (string script, IValueCallback resultCallback)
		{
			Platform.Show ($"js: {Name} {script}");
		}

		public bool CanGoBack () => index > 0;

		public void GoBack ()
		{
			if (!CanGoBack ())
				return;
			index--;
			Navigate (history [index].OriginalUrl, false);
		}

		public void Reload ()
		{
			string url = Current?.OriginalUrl ?? lastRequested;
			if (url != null)
				Navigate (url, false);
		}

		public virtual void LoadUrl (string url)
		{
			if (string.IsNullOrWhiteSpace (url)) {
				Log.W (TAG, $"{Name}: empty url not loaded");
				return;
			}
			if (url.StartsWith ("javascript:", StringComparison.OrdinalIgnoreCase)) {
				EvaluateJavascript (url.Substring (11), null);
				return;
			}
			Navigate (url, true);
		}

		// The user taps a link in the page (or the page navigates by itself).
		public void TapLink (string url)
		{
			url = Resolve (Url, url);
			if (client == null) {
				var intent = new Intent (Intent.ActionView, global::Android.Net.Uri.Parse (url));
				Platform.StartExternal (Context as Activity, intent, -1);
				return;
			}
			if (client.ShouldOverrideUrlLoading (this, url))
				return;
			LoadUrl (url);
		}

		void Navigate (string url, bool isNew)
		{
			int gen = ++generation;
			lastRequested = url;
			Platform.BeginWork ();
			Platform.Post (async () => {
				try {
					await LoadAsync (url, isNew, gen);
				} catch (Exception e) {
					Log.E (TAG, $"{Name}: loading {url} failed: {e}");
				} finally {
					Platform.EndWork ();
				}
			});
		}

		async Task LoadAsync (string url, bool isNew, int gen)
		{
			if (url == "about:blank") {
				Commit (new Page { Url = url, OriginalUrl = url, Title = "" }, isNew);
				Finish (url);
				return;
			}
			if (!System.Uri.TryCreate (url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) {
				Fail (url, isNew, ClientError.UnsupportedScheme, "net::ERR_UNKNOWN_URL_SCHEME");
				return;
			}
			// ShouldInterceptRequest is asked once per navigation, for the main page only, as a
			// GET with no headers. Android also asks it for each image, script and other resource
			// the page loads, and none of those are fetched here.
			var intercepted = client?.ShouldInterceptRequest (this, new WebResourceRequest (url));
			if (gen != generation)
				return;
			if (intercepted != null) {
				// Even an answer at hand comes back in a later turn of the looper, as a real web view's does.
				await Task.Yield ();
				if (gen != generation)
					return;
				string text = "";
				if (intercepted.Data != null)
					using (var reader = new StreamReader (intercepted.Data, GetEncoding (intercepted.Encoding)))
						text = reader.ReadToEnd ();
				Platform.Show ($"page: {Name} intercepted {url}");
				Show (url, url, text, isNew);
				return;
			}
			if (!Platform.NetworkOn) {
				Fail (url, isNew, ClientError.HostLookup, "net::ERR_INTERNET_DISCONNECTED");
				return;
			}
			var request = new HttpRequestMessage (HttpMethod.Get, uri);
			request.Headers.TryAddWithoutValidation ("User-Agent", UserAgent);
			HttpResponseMessage response;
			try {
				var http = trustedHosts.Contains (uri.Authority) ? TrustingHttp : Http;
				response = await http.SendAsync (request, HttpCompletionOption.ResponseHeadersRead);
			} catch (Exception e) when (IsCertificateError (e)) {
				if (gen != generation)
					return;
				Platform.Show ($"page: {Name} ssl error {url}");
				var handler = new SslErrorHandler (proceed => {
					if (!proceed || gen != generation)
						return;
					trustedHosts.Add (uri.Authority);
					Navigate (url, isNew);
				});
				if (client != null)
					client.OnReceivedSslError (this, handler, new SslError (SslErrorType.Untrusted, null, url));
				else
					handler.Cancel ();
				return;
			} catch (Exception e) {
				if (gen == generation)
					Fail (url, isNew, ErrorOf (e, out string description), description);
				return;
			}
			using (response) {
				if (gen != generation)
					return;
				// The status code is not checked, so an error page such as a 404 is shown like any
				// other and OnReceivedHttpError is never called. Android reports statuses of 400
				// and up there.
				string mime = response.Content.Headers.ContentType?.MediaType ?? "text/html";
				string disposition = response.Content.Headers.ContentDisposition?.ToString ();
				bool attachment = response.Content.Headers.ContentDisposition?.DispositionType?.Equals ("attachment", StringComparison.OrdinalIgnoreCase) == true;
				// Only HTML is shown here. Plain text and images also go to the download listener,
				// where Android would show them in the view.
				if (attachment || (mime != "text/html" && mime != "application/xhtml+xml")) {
					Platform.Show ($"page: {Name} download {url} {mime}");
					downloadListener?.OnDownloadStart (url, UserAgent, disposition, mime, response.Content.Headers.ContentLength ?? -1);
					return;
				}
				client?.OnPageStarted (this, url, null);
				chrome?.OnProgressChanged (this, 10);
				string html;
				try {
					html = await response.Content.ReadAsStringAsync ();
				} catch (Exception e) {
					if (gen == generation)
						Fail (url, isNew, ErrorOf (e, out string description), description, false);
					return;
				}
				if (gen != generation)
					return;
				string finalUrl = response.RequestMessage?.RequestUri?.ToString () ?? url;
				Show (finalUrl, url, html, isNew, false);
			}
		}

		void Show (string url, string originalUrl, string html, bool isNew, bool start = true)
		{
			if (start) {
				client?.OnPageStarted (this, url, null);
				chrome?.OnProgressChanged (this, 10);
			}
			var page = new Page { Url = url, OriginalUrl = originalUrl, Html = html };
			// The page is not rendered and no script runs. The title and the <a href> targets are
			// taken from the markup by regular expressions, and progress is reported only as 10
			// and 100.
			var title = Regex.Match (html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			page.Title = title.Success ? System.Net.WebUtility.HtmlDecode (title.Groups [1].Value.Trim ()) : "";
			foreach (Match m in Regex.Matches (html, @"<a\s[^>]*?href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase))
				page.Links.Add (Resolve (url, System.Net.WebUtility.HtmlDecode (m.Groups [1].Value)));
			Commit (page, isNew);
			Platform.Show ($"page: {Name} loaded {url} \"{page.Title}\"");
			chrome?.OnProgressChanged (this, 100);
			Finish (url);
		}

		void Finish (string url) => client?.OnPageFinished (this, url);

		void Fail (string url, bool isNew, ClientError code, string description, bool start = true)
		{
			if (start)
				client?.OnPageStarted (this, url, null);
			Commit (new Page { Url = url, OriginalUrl = url, Title = "" }, isNew);
			Platform.Show ($"page: {Name} error {code} {description} {url}");
			client?.OnReceivedError (this, code, description, url);
		}

		void Commit (Page page, bool isNew)
		{
			if (pendingGeolocation != null) {
				pendingGeolocation = null;
				chrome?.OnGeolocationPermissionsHidePrompt ();
			}
			if (isNew || index < 0) {
				if (index + 1 < history.Count)
					history.RemoveRange (index + 1, history.Count - index - 1);
				history.Add (page);
				index = history.Count - 1;
			} else
				history [index] = page;
		}

		string UserAgent => string.IsNullOrEmpty (Settings.UserAgentString) ? WebSettings.GetDefaultUserAgent (Context) : Settings.UserAgentString;

		static Encoding GetEncoding (string name)
		{
			try {
				return string.IsNullOrEmpty (name) ? Encoding.UTF8 : Encoding.GetEncoding (name);
			} catch (ArgumentException) {
				return Encoding.UTF8;
			}
		}

		static string Resolve (string baseUrl, string href)
		{
			if (System.Uri.TryCreate (href, UriKind.Absolute, out var abs) && !href.StartsWith ("/"))
				return href;
			if (baseUrl != null && System.Uri.TryCreate (baseUrl, UriKind.Absolute, out var b) && System.Uri.TryCreate (b, href, out var r))
				return r.ToString ();
			return href;
		}

		static bool IsCertificateError (Exception e)
		{
			for (; e != null; e = e.InnerException)
				if (e is AuthenticationException)
					return true;
			return false;
		}

		static ClientError ErrorOf (Exception e, out string description)
		{
			if (e is TaskCanceledException) {
				description = "net::ERR_TIMED_OUT";
				return ClientError.Timeout;
			}
			for (var inner = e; inner != null; inner = inner.InnerException) {
				if (inner is SocketException se) {
					if (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData || se.SocketErrorCode == SocketError.TryAgain) {
						description = "net::ERR_NAME_NOT_RESOLVED";
						return ClientError.HostLookup;
					}
					description = se.SocketErrorCode == SocketError.ConnectionRefused ? "net::ERR_CONNECTION_REFUSED" : "net::ERR_CONNECTION_FAILED";
					return ClientError.Connect;
				}
			}
			description = "net::ERR_FAILED " + e.Message;
			return ClientError.Unknown;
		}

		// What the page's script asks for (the phone's "page ..." commands).
		public void PageAsksGeolocation ()
		{
			string origin = OriginOf (Url);
			var callback = new GeolocationCallback (this);
			if (chrome == null || !Settings.GeolocationEnabled) {
				callback.Invoke (origin, false, false);
				return;
			}
			pendingGeolocation = callback;
			Platform.Show ($"page: {Name} asks for geolocation {origin}");
			chrome.OnGeolocationPermissionsShowPrompt (origin, callback);
		}

		class GeolocationCallback : Java.Lang.Object, GeolocationPermissions.ICallback
		{
			readonly WebView view;
			public GeolocationCallback (WebView view) { this.view = view; }
			public void Invoke (string origin, bool allow, bool retain)
			{
				if (view.pendingGeolocation == this)
					view.pendingGeolocation = null;
				Platform.Show ($"page: {view.Name} geolocation {origin} allow={allow.ToString ().ToLowerInvariant ()} retain={retain.ToString ().ToLowerInvariant ()}");
			}
		}

		public void PageAsksFile ()
		{
			var callback = new ValueCallback (value => Platform.Show ($"page: {Name} file chooser got {Describe (value)}"));
			var parameters = new WebChromeClient.FileChooserParams ();
			Platform.Show ($"page: {Name} asks for a file");
			if (chrome == null || !chrome.OnShowFileChooser (this, callback, parameters))
				Platform.Show ($"page: {Name} file chooser not shown");
		}

		static string Describe (Java.Lang.Object value)
		{
			if (value == null)
				return "nothing";
			var uris = value.ToArray<Java.Lang.Object> ();
			if (uris != null)
				return uris.Length == 0 ? "nothing" : string.Join (" ", uris.Select (u => u?.ToString ()));
			return value.ToString ();
		}

		public void PageAsksFullscreen ()
		{
			if (chrome == null) {
				Platform.Show ($"page: {Name} fullscreen not shown");
				return;
			}
			var video = new FrameLayout (Context);
			video.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			Platform.Show ($"page: {Name} fullscreen video");
			chrome.OnShowCustomView (video, new CustomViewCallback (this));
		}

		class CustomViewCallback : Java.Lang.Object, WebChromeClient.ICustomViewCallback
		{
			readonly WebView view;
			public CustomViewCallback (WebView view) { this.view = view; }
			public void OnCustomViewHidden () => Platform.Show ($"page: {view.Name} fullscreen ended");
		}

		public void PageOpensWindow (string url)
		{
			url = Resolve (Url, url);
			Platform.Show ($"page: {Name} opens window {url}");
			if (!Settings.SupportsMultipleWindows) {
				TapLink (url);
				return;
			}
			var transport = new WebViewTransport ();
			var message = Message.Obtain (new Handler (m => transport.WebView?.TapLink (url)), 0, transport);
			// The user-gesture flag is always passed as true here, whatever caused the window to
			// open, while Android passes whether a user gesture started it.
			if (chrome == null || !chrome.OnCreateWindow (this, false, true, message))
				Platform.Show ($"page: {Name} window not opened");
		}

		static string OriginOf (string url)
		{
			if (url != null && System.Uri.TryCreate (url, UriKind.Absolute, out var u))
				return u.GetLeftPart (UriPartial.Authority) + "/";
			return "";
		}

		public class WebViewTransport : Java.Lang.Object
		{
			public WebView WebView { get; set; }
		}

		class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
		{
			public WebResourceRequest (string url) { Url = global::Android.Net.Uri.Parse (url); }
			public global::Android.Net.Uri Url { get; }
			public string Method => "GET";
			public bool IsForMainFrame => true;
			public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string> ();
		}
	}
}
