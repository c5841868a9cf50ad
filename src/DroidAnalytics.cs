/*
 * Sends Google Analytics hits to up to two trackers: one built from the fixed AN_TRACKING_ID,
 * which preview apps never get, and a main tracker whose ID comes from the app info or, for
 * preview apps, from PROPERTY_ID. Each Send method checks its input, sends to the AN tracker if
 * one exists, and then sends the same hit to the main tracker unless NotTracking holds. Both
 * trackers are created lazily and kept in static fields, so all instances share them. Setting
 * TrackerId to a different value drops the cached main tracker, and the next read of GATracker
 * builds a new one.
 */
using System;
using Android.Gms.Analytics;
using Android.App;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class DroidAnalytics : IAnalytics
	{
		private const string AN_TRACKING_ID = "YOUR_AN_TRACKING_ID";
		private const string PROPERTY_ID = "YOUR_PREVIEW_PROPERTY_ID";
		/// <summary>
		/// Passed to SetLocalDispatchPeriod, which takes the interval in seconds between dispatches
		/// of queued hits.
		/// </summary>
		private const int DISPATCH_TIME = 300;
		/// <summary>
		/// Passed to SetSessionTimeout on both trackers; the value is in seconds.
		/// </summary>
		private const int SESSION_TIMEOUT = 500;
		private const string TAG = "DroidAnalytics";

		public string TrackerId {
			get {
				// The ID is resolved only once: preview apps use PROPERTY_ID and all others use
				// the app's Android tracking ID. The flag stops later reads from working it out
				// again.
				if (!_setTrackerId) {
					if (AppCore.IsPreviewApp) {
						_trackerId = PROPERTY_ID;
					} else {
						_trackerId = AppCore.CurrentAppInfo.GATrackingIDAndroid;
					}
					_setTrackerId = true;
				}
				return _trackerId;
			}
			set {
				// Marks the ID as resolved, so the getter never replaces a value that was set
				// explicitly.
				_setTrackerId = true;
				// A changed ID clears the cached tracker so GATracker rebuilds it with the new ID.
				// Setting the same value keeps the existing tracker.
				if (_trackerId != value) {
					_gaTracker = null;
				}
				_trackerId = value;
			}
		}
		/// <summary>
		/// This flag is static while _trackerId belongs to each instance, so once any instance
		/// resolves or sets the ID, every instance treats its own ID as resolved.
		/// </summary>
		private static bool _setTrackerId = false;
		private string _trackerId;

		public Tracker GATracker {
			get {
				if (_gaTracker == null) {
					GoogleAnalytics ga = GoogleAnalytics.GetInstance (global::Android.App.Application.Context);
					ga.SetLocalDispatchPeriod (DISPATCH_TIME);
					// Reading TrackerId here may be what resolves the ID for the first time.
					_gaTracker = ga.NewTracker (TrackerId);
					// Automatic activity tracking is off, so screens are reported only through
					// SendScreenView, SendPage and SendUrl.
					_gaTracker.EnableAutoActivityTracking (false);
					_gaTracker.EnableExceptionReporting (true);
					_gaTracker.SetSessionTimeout (SESSION_TIMEOUT);
				}
				return _gaTracker;
			}
		}
		private static Tracker _gaTracker = null;

		public Tracker ANGATracker {
			get {
				// A null return for preview apps makes every caller skip this tracker.
				if (AppCore.IsPreviewApp)
					return null;
				if (_ANgaTracker == null) {
					GoogleAnalytics ga = GoogleAnalytics.GetInstance (global::Android.App.Application.Context);
					ga.SetLocalDispatchPeriod (DISPATCH_TIME);
					_ANgaTracker = ga.NewTracker (AN_TRACKING_ID);
					_ANgaTracker.EnableAutoActivityTracking (false);
					_ANgaTracker.EnableExceptionReporting (true);
					_ANgaTracker.SetSessionTimeout (SESSION_TIMEOUT);
					// When the tracker is first created, it sends one screen view that tags custom
					// dimension 2 with the bundled app's id.
					_ANgaTracker.Send (new HitBuilders.ScreenViewBuilder ()
						.SetCustomDimension (2, AppCore.BundleAppInfo.AppId.ToString ()).Build ());
				}
				return _ANgaTracker;
			}
		}

		private static Tracker _ANgaTracker = null;

		public bool NotTracking {
			get {
				// Preview apps always track. Other apps skip tracking when Android GA is disabled
				// in the app info or the resolved ID is blank.
				return !AppCore.IsPreviewApp && (!AppCore.CurrentAppInfo.EnableGATrackingIDAndroid || String.IsNullOrWhiteSpace (TrackerId));
			}
		}

		public void SetTenant (int id)
		{
			// The tenant hit goes to the AN tracker whether or not NotTracking holds.
			if (ANGATracker != null) {
				ANGATracker.Send (new HitBuilders.ScreenViewBuilder ()
					.SetCustomDimension (1, id.ToString ()).Build ());
			}
			if (NotTracking) {
				return;
			}
			GATracker.Send (new HitBuilders.ScreenViewBuilder ()
				.SetCustomDimension (1, id.ToString ()).Build ());
		}

		public void SetAppId (string id)
		{
			// Only preview apps report the app id, and only to the main tracker. They use
			// dimension 2, the same index that ANGATracker fills with the bundled app id.
			if (AppCore.IsPreviewApp) {
				GATracker.Send (new HitBuilders.ScreenViewBuilder ()
					.SetCustomDimension (2, id).Build ());
			}
		}

		public void SendScreenView (string name)
		{
			// A blank name is dropped with a warning before either tracker is created.
			if (String.IsNullOrWhiteSpace (name)) {
				TraceLog.Warn (TAG, "Not reporting screen view with no name set");
				return;
			}
			if (ANGATracker != null) {
				// The screen name stays on the tracker, so later hits from this tracker carry it
				// until it is changed.
				ANGATracker.SetScreenName (name);
				ANGATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
			}
			// The null check also forces GATracker to be created lazily.
			if (NotTracking || GATracker == null) {
				return;
			}
			GATracker.SetScreenName (name);
			GATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
		}

		public void SendPage (string pageTitle)
		{
			if (String.IsNullOrWhiteSpace (pageTitle)) {
				TraceLog.Warn (TAG, "Not reporting screen view with no name set");
				return;
			}
			if (ANGATracker != null) {
				ANGATracker.SetTitle(pageTitle);
				ANGATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
			}
			if (NotTracking || GATracker == null) {
				return;
			}
			GATracker.SetTitle (pageTitle);
			GATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
		}

		public void SendUrl (string url)
		{
			if (String.IsNullOrWhiteSpace (url)) {
				TraceLog.Warn (TAG, "Not reporting screen view with no name set");
				return;
			}
			if (ANGATracker != null) {
				ANGATracker.SetPage(url);
				ANGATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
			}
			if (NotTracking || GATracker == null) {
				return;
			}
			GATracker.SetPage (url);
			GATracker.Send (new HitBuilders.ScreenViewBuilder ().Build ());
		}

		public void SendEvent (string cat, string action, string label = null, long? value = null)
		{
			if (String.IsNullOrWhiteSpace (cat)) {
				TraceLog.Warn (TAG, "Not reporting event with no category set");
				return;
			}
			if (String.IsNullOrWhiteSpace (action)) {
				TraceLog.Warn (TAG, "Not reporting screen view with no action set");
				return;
			}
			// One builder is built separately for each tracker, so both receive the same category,
			// action, label and value.
			HitBuilders.EventBuilder builder = new HitBuilders.EventBuilder ()
				.SetCategory (cat).SetAction (action);

			// An empty label is left off, and a value is set only when the caller supplies one.
			if (!String.IsNullOrEmpty (label)) {
				builder.SetLabel (label);
			}
			if (value.HasValue) {
				builder.SetValue (value.Value);
			}
			if (ANGATracker != null) {
				ANGATracker.Send (builder.Build ());
			}
			if (NotTracking || GATracker == null) {
				return;
			}
			GATracker.Send (builder.Build ());
		}

		public void SendError (string description, bool fatal)
		{
			// Error hits are not checked, so a null description is passed through as it is.
			if (ANGATracker != null) {
				ANGATracker.Send (new HitBuilders.ExceptionBuilder ().SetDescription(description).SetFatal(fatal).Build ());
			}
			if (NotTracking || GATracker == null) {
				return;
			}
			GATracker.Send (new HitBuilders.ExceptionBuilder ().SetDescription(description).SetFatal(fatal).Build ());
		}
	}
}
