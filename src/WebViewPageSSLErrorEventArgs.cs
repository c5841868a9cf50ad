/*
 * Event data for an SSL error in a web view: the view and Android's SslError, both fixed at
 * construction.
 */
using System;
using Android.Net.Http;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewPageSSLErrorEventArgs : EventArgs
	{
		public WebView WebView { get; private set; }
		public SslError SslError { get; private set; }

		public WebViewPageSSLErrorEventArgs (WebView webView, SslError sslError)
		{
			WebView = webView;
			SslError = sslError;
		}
	}
}
