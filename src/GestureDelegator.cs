/*
 * Adapts GestureDetector's fling and scroll callbacks to C# events. Each call builds event args
 * with Handled false, raises the event and returns whatever Handled a subscriber set. With no
 * subscriber, the gesture is reported as not consumed.
 */
using System;
using Android.Views;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Turns a GestureDetector's fling and scroll callbacks into events.
	/// </summary>
	public class GestureDelegator : GestureDetector.SimpleOnGestureListener
	{
		public event EventHandler<GestureDetector.FlingEventArgs> FlingEvent;
		public event EventHandler<GestureDetector.ScrollEventArgs> ScrollEvent;

		public override bool OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			var args = new GestureDetector.FlingEventArgs (false, e1, e2, velocityX, velocityY);
			FlingEvent?.Invoke (this, args);
			return args.Handled;
		}

		public override bool OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			var args = new GestureDetector.ScrollEventArgs (false, e1, e2, distanceX, distanceY);
			ScrollEvent?.Invoke (this, args);
			return args.Handled;
		}
	}
}
