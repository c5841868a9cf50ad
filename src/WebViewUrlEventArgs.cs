/*
 * Event data carrying a single url, set at construction.
 */
using System;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewUrlEventArgs : EventArgs
	{
		public string Url { get; private set; }

		public WebViewUrlEventArgs (string url)
		{
			Url = url;
		}
	}
}
