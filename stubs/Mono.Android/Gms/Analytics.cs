// Stand-in for Google Analytics (Android.Gms.Analytics, stubs/Mono.Android): shows each hit and keeps it for tests.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;

namespace Android.Gms.Analytics
{
	public class GoogleAnalytics : Java.Lang.Object
	{
		static GoogleAnalytics instance;
		/// Every hit sent since the platform booted: (tracker id, fields).
		public static List<KeyValuePair<string, IDictionary<string, string>>> Hits { get; private set; } = new List<KeyValuePair<string, IDictionary<string, string>>> ();

		static GoogleAnalytics ()
		{
			Platform.Resetting += () => {
				instance = null;
				Hits = new List<KeyValuePair<string, IDictionary<string, string>>> ();
			};
		}

		public static GoogleAnalytics GetInstance (Context context) => instance ?? (instance = new GoogleAnalytics ());

		public int LocalDispatchPeriod { get; private set; } = 1800;
		/// <summary>
		/// The period is only stored; hits are never batched or dispatched, because Record keeps
		/// and shows each hit at once.
		/// </summary>
		public void SetLocalDispatchPeriod (int seconds) => LocalDispatchPeriod = seconds;
		public Tracker NewTracker (string trackingId) => new Tracker (trackingId);

		internal static void Record (string trackerId, IDictionary<string, string> hit)
		{
			if (Platform.IsStale)
				return;
			lock (Hits)
				Hits.Add (new KeyValuePair<string, IDictionary<string, string>> (trackerId, hit));
			Platform.Show ($"analytics: {trackerId} " + string.Join (" ", hit.Select (kv => kv.Key.TrimStart ('&') + "=" + kv.Value)));
		}
	}

	public class Tracker : Java.Lang.Object
	{
		readonly Dictionary<string, string> fields = new Dictionary<string, string> ();
		internal Tracker (string trackingId) { TrackingId = trackingId; }
		public string TrackingId { get; }
		public bool AutoActivityTracking { get; private set; }
		public bool ExceptionReporting { get; private set; }
		public long SessionTimeout { get; private set; }

		/// <summary>
		/// These setters only keep their values: no activities are tracked, no uncaught-exception
		/// handler is installed and no session ever times out, unlike Google Analytics.
		/// </summary>
		public void EnableAutoActivityTracking (bool enabled) => AutoActivityTracking = enabled;
		public void EnableExceptionReporting (bool enabled) => ExceptionReporting = enabled;
		public void SetSessionTimeout (long seconds) => SessionTimeout = seconds;
		public void SetScreenName (string name) => Set ("&cd", name);
		public void SetTitle (string title) => Set ("&dt", title);
		public void SetPage (string page) => Set ("&dp", page);

		public void Set (string key, string value)
		{
			if (value == null)
				fields.Remove (key);
			else
				fields [key] = value;
		}

		public void Send (IDictionary<string, string> hit)
		{
			var sent = new Dictionary<string, string> (hit);
			foreach (var kv in fields)
				sent.TryAdd (kv.Key, kv.Value);
			GoogleAnalytics.Record (TrackingId, sent);
		}
	}

	public static class HitBuilders
	{
		public abstract class HitBuilder<T> : Java.Lang.Object where T : HitBuilder<T>
		{
			protected readonly Dictionary<string, string> Fields = new Dictionary<string, string> ();
			protected HitBuilder (string type) { Fields ["&t"] = type; }
			protected T Put (string key, string value)
			{
				Fields [key] = value;
				return (T)this;
			}
			public T SetCustomDimension (int index, string dimension) => Put ("&cd" + index, dimension);
			public IDictionary<string, string> Build () => new Dictionary<string, string> (Fields);
		}

		public class ScreenViewBuilder : HitBuilder<ScreenViewBuilder>
		{
			public ScreenViewBuilder () : base ("screenview") { }
		}

		public class EventBuilder : HitBuilder<EventBuilder>
		{
			public EventBuilder () : base ("event") { }
			public EventBuilder SetCategory (string category) => Put ("&ec", category);
			public EventBuilder SetAction (string action) => Put ("&ea", action);
			public EventBuilder SetLabel (string label) => Put ("&el", label);
			public EventBuilder SetValue (long value) => Put ("&ev", value.ToString ());
		}

		public class ExceptionBuilder : HitBuilder<ExceptionBuilder>
		{
			public ExceptionBuilder () : base ("exception") { }
			public ExceptionBuilder SetDescription (string description) => Put ("&exd", description);
			public ExceptionBuilder SetFatal (bool fatal) => Put ("&exf", fatal ? "1" : "0");
		}
	}
}
