/*
 * Shows the location prompt for one web origin and reports the user's choice. NewInstance stores
 * the origin in the fragment arguments and keeps the web view's callback in a field. OnCreateView
 * fills in the text and wires the three buttons. Answer logs the choice, sends an analytics event,
 * invokes the callback and asks MainActivity to remove the fragment.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Asks the user whether a page may use the phone's location.
	/// </summary>
	public class GeoLocPromptFragment : Fragment
	{
		private const string TAG = "GeoLocPrompt";
		private const string BUNDLESTATE_ORIGIN = "origin";

		/// <summary>
		/// Unlike Origin, this is held only in memory. A fragment that the system re-creates from
		/// its arguments has no callback, so Answer only logs a warning.
		/// </summary>
		private GeolocationPermissions.ICallback callback;

		public string Origin { get { return Arguments.GetString (BUNDLESTATE_ORIGIN); } }

		public static GeoLocPromptFragment NewInstance (string origin, GeolocationPermissions.ICallback callback)
		{
			var frag = new GeoLocPromptFragment { Arguments = new Bundle () };
			frag.Arguments.PutString (BUNDLESTATE_ORIGIN, origin);
			frag.callback = callback;
			return frag;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View ret = inflater.Inflate (Resource.Layout.GeolocPrompt, container, false);

			ret.FindViewById<TextView> (Resource.Id.txtGeoPrompt).Text = Activity.GetString (Resource.String.geoloc_prompt, Origin);
			// The flags are (allow, retain): Always gives (true, true), Once gives (true, false)
			// and No gives (false, false).
			ret.FindViewById<Button> (Resource.Id.btnAlways).Click += (s, e) => Answer (true, true);
			ret.FindViewById<Button> (Resource.Id.btnOnce).Click += (s, e) => Answer (true, false);
			ret.FindViewById<Button> (Resource.Id.btnNo).Click += (s, e) => Answer (false, false);

			return ret;
		}

		private void Answer (bool allow, bool retain)
		{
			TraceLog.Info (TAG, "Location for {0}: allow {1}, remember {2}", Origin, allow, retain);
			AppCore.Analytics.SendEvent ("Main", "Geolocation", allow ? (retain ? "Always" : "Once") : "No");

			if (callback != null)
				callback.Invoke (Origin, allow, retain);
			else
				TraceLog.Warn (TAG, "No geolocation callback to answer for {0}", Origin);

			(Activity as MainActivity).RemoveFragment (this);
		}
	}
}
