/*
 * Event data carrying the url of a page that started loading.
 */
using System;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewPageStartedEventArgs : EventArgs
	{
		public string Url { get; private set; }

		public WebViewPageStartedEventArgs (string url)
		{
			Url = url;
		}
	}
}
