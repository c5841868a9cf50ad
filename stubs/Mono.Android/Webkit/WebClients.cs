// Stand-in for Android's WebView clients, settings and callbacks (stubs/Mono.Android): called by the stand-in WebView.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net.Http;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.Webkit
{
	/// <summary>
	/// Web clients and settings mostly keep defaults or do nothing, and the handlers answer through
	/// delegates given by their creator.
	/// </summary>
	public enum ClientError
	{
		Unknown = -1, HostLookup = -2, UnsupportedAuthScheme = -3, Authentication = -4, ProxyAuthentication = -5,
		Connect = -6, Io = -7, Timeout = -8, RedirectLoop = -9, UnsupportedScheme = -10, FailedSslHandshake = -11,
		BadUrl = -12, File = -13, FileNotFound = -14, TooManyRequests = -15
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageStarted (WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished (WebView view, string url) { }
		public virtual void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl) { }
		// Android's default: the page with a bad certificate is not shown.
		public virtual void OnReceivedSslError (WebView view, SslErrorHandler handler, SslError error) => handler.Cancel ();
		public virtual bool ShouldOverrideUrlLoading (WebView view, string url) => false;
		public virtual WebResourceResponse ShouldInterceptRequest (WebView view, IWebResourceRequest request) => null;
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public virtual void OnProgressChanged (WebView view, int newProgress) { }
		public virtual void OnShowCustomView (View view, ICustomViewCallback callback) => callback.OnCustomViewHidden ();
		public virtual void OnHideCustomView () { }
		public virtual bool OnCreateWindow (WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;
		public virtual bool OnShowFileChooser (WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
		public virtual void OnGeolocationPermissionsShowPrompt (string origin, GeolocationPermissions.ICallback callback) { }
		public virtual void OnGeolocationPermissionsHidePrompt () { }

		public interface ICustomViewCallback
		{
			void OnCustomViewHidden ();
		}

		public class FileChooserParams : Java.Lang.Object
		{
			readonly string[] acceptTypes;
			public FileChooserParams (params string[] acceptTypes) { this.acceptTypes = acceptTypes.Length == 0 ? new [] { "" } : acceptTypes; }

			public Intent CreateIntent ()
			{
				var intent = new Intent (Intent.ActionGetContent);
				intent.AddCategory (Intent.CategoryOpenable);
				intent.SetType (string.IsNullOrEmpty (acceptTypes [0]) ? "*/*" : acceptTypes [0]);
				return intent;
			}

			public static global::Android.Net.Uri[] ParseResult (int resultCode, Intent data)
			{
				if (resultCode != (int)Result.Ok || data?.Data == null)
					return null;
				return new [] { data.Data };
			}
		}
	}

	public interface IValueCallback
	{
		void OnReceiveValue (Java.Lang.Object value);
	}

	class ValueCallback : Java.Lang.Object, IValueCallback
	{
		readonly Action<Java.Lang.Object> action;
		public ValueCallback (Action<Java.Lang.Object> action) { this.action = action; }
		public void OnReceiveValue (Java.Lang.Object value) => action (value);
	}

	public interface IDownloadListener
	{
		void OnDownloadStart (string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
	}

	public interface IWebResourceRequest
	{
		global::Android.Net.Uri Url { get; }
		string Method { get; }
		bool IsForMainFrame { get; }
		IDictionary<string, string> RequestHeaders { get; }
	}

	public class WebResourceResponse : Java.Lang.Object
	{
		public WebResourceResponse (string mimeType, string encoding, Stream data)
		{
			MimeType = mimeType;
			Encoding = encoding;
			Data = data;
		}
		public string MimeType { get; set; }
		public string Encoding { get; set; }
		public Stream Data { get; set; }
	}

	public class SslErrorHandler : Java.Lang.Object
	{
		readonly Action<bool> answer;
		bool answered;
		internal SslErrorHandler (Action<bool> answer) { this.answer = answer; }
		public void Proceed () => Answer (true);
		public void Cancel () => Answer (false);
		void Answer (bool proceed)
		{
			if (answered)
				return;
			answered = true;
			answer (proceed);
		}
	}

	public static class GeolocationPermissions
	{
		public interface ICallback
		{
			void Invoke (string origin, bool allow, bool retain);
		}
	}

	public class WebSettings : Java.Lang.Object
	{
		public const string DefaultUserAgent = "Mozilla/5.0 (Linux; Android 9; StandIn Phone) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/70.0 Mobile Safari/537.36";

		/// <summary>
		/// Returns a fixed string for any context, while Android returns the device WebView's own
		/// user agent.
		/// </summary>
		public static string GetDefaultUserAgent (Context context) => DefaultUserAgent;

		public bool JavaScriptEnabled { get; set; }
		public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; } = true;
		public bool LoadWithOverviewMode { get; set; }
		public bool UseWideViewPort { get; set; }
		public string UserAgentString { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool DatabaseEnabled { get; set; }
		public string DatabasePath { get; set; }
		public bool SupportsZoom { get; private set; } = true;
		public bool SupportsMultipleWindows { get; private set; }
		public bool AppCacheEnabled { get; private set; }
		public string AppCachePath { get; private set; }
		public bool GeolocationEnabled { get; private set; } = true;
		public string GeolocationDatabasePath { get; private set; }

		public void SetSupportZoom (bool support) => SupportsZoom = support;
		public void SetSupportMultipleWindows (bool support) => SupportsMultipleWindows = support;
		public void SetAppCacheEnabled (bool flag) => AppCacheEnabled = flag;
		public void SetAppCachePath (string path) => AppCachePath = path;
		public void SetGeolocationEnabled (bool flag) => GeolocationEnabled = flag;
		public void SetGeolocationDatabasePath (string path) => GeolocationDatabasePath = path;
	}
}

namespace Android.Net.Http
{
	public enum SslErrorType { Notyetvalid = 0, Expired = 1, Idmismatch = 2, Untrusted = 3, DateInvalid = 4, Invalid = 5 }

	public class SslError : Java.Lang.Object
	{
		/// <summary>
		/// The certificate is dropped, unlike Android's SslError, which keeps it for
		/// GetCertificate.
		/// </summary>
		public SslError (SslErrorType error, object certificate, string url)
		{
			PrimaryError = error;
			Url = url;
		}
		public SslErrorType PrimaryError { get; }
		public string Url { get; }
	}
}
