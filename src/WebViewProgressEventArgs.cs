/*
 * Event data carrying a web view's new load progress value.
 */
using System;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class WebViewProgressEventArgs : EventArgs
	{
		public int NewProgress { get; private set; }

		public WebViewProgressEventArgs (int newProgress)
		{
			NewProgress = newProgress;
		}
	}
}
