/*
 * Event data carrying the view an event concerns.
 */
using System;
using Android.Views;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class ViewEventArgs : EventArgs
	{
		public View View { get; private set; }

		public ViewEventArgs (View view)
		{
			View = view;
		}
	}
}
