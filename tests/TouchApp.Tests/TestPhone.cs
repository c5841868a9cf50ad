// Test helpers: the stand-in back end started once in-process on a free port, and a stand-in phone booted on a
// fresh data folder whose saved app info (files/appinfo.xml) is the back end's, pointed at that port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using GaldaLin.TouchApp.Viewer.Android;
using StandIn.Device;

namespace TouchApp.Tests
{
	public static class TestPhone
	{
		static readonly Lazy<int> port = new Lazy<int> (() => {
			int p = FreePortPair ();
			Task.Run (() => StandInServer.StartAsync (p)).GetAwaiter ().GetResult ();
			return p;
		});

		public static int Port => port.Value;
		public static string Site => $"http://127.0.0.1:{Port}/site/";
		public static string Api => $"http://127.0.0.1:{Port}/api/";

		static int FreePortPair ()
		{
			for (int i = 0; i < 50; i++) {
				var l = new TcpListener (IPAddress.Loopback, 0);
				l.Start ();
				int p = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop ();
				try {
					var next = new TcpListener (IPAddress.Loopback, p + 1);
					next.Start ();
					next.Stop ();
					return p;
				} catch (SocketException) {
				}
			}
			throw new InvalidOperationException ("no free port pair");
		}

		public static string NewDataDir () => Directory.CreateTempSubdirectory ("touchapp-phone-").FullName;

		/// The back end's app info for appId, changed by edit, saved as the phone's files/appinfo.xml.
		public static AppInfo SaveAppInfo (string dataDir, int appId = 1, Action<AppInfo> edit = null)
		{
			string xml = Task.Run (() => new HttpClient ().GetStringAsync ($"{Api}apps/{appId}/appinfo")).Result;
			var serializer = new XmlSerializer (typeof (AppInfo));
			var info = (AppInfo)serializer.Deserialize (new StringReader (xml));
			edit?.Invoke (info);
			Directory.CreateDirectory (Path.Combine (dataDir, "files"));
			using (var file = File.Create (Path.Combine (dataDir, "files", "appinfo.xml")))
				serializer.Serialize (file, info);
			return info;
		}

		/// A phone on dataDir (a new one when null) with app appId's info saved, started: the app is on show.
		/// A crash during the start fails the test there, with the exception.
		public static Phone Start (int appId = 1, Action<AppInfo> edit = null, string dataDir = null)
		{
			var phone = Boot (appId, edit, dataDir);
			phone.Start ();
			// The start's app info check is the app's own HTTP call, which the pump does not wait for.
			Android.Runtime.Platform.PumpUntil (() => Android.Runtime.Platform.Shown.Has ("page: htmlView "));
			Android.Runtime.Platform.Pump ();
			var crash = Android.Runtime.Platform.Errors.FirstOrDefault ();
			if (crash != null)
				throw new Xunit.Sdk.XunitException ("the phone crashed during its start: " + crash);
			return phone;
		}

		public static Phone Boot (int appId = 1, Action<AppInfo> edit = null, string dataDir = null)
		{
			dataDir = dataDir ?? NewDataDir ();
			if (appId != 0)
				SaveAppInfo (dataDir, appId, edit);
			ResetAppStatics ();
			return new Phone (dataDir, output: line => { });
		}

		/// The app's statics outlive a phone in this process; a new phone starts them as a new process does: DroidAnalytics'
		/// trackers and "id resolved" flag, AppInfoCache's fetch under way (its continuation waits on the old phone's dead UI
		/// queue) and SearchResultActivity's result callbacks (the old phone's MainActivity).
		static void ResetAppStatics ()
		{
			Reset (typeof (DroidAnalytics), "_setTrackerId", false);
			Reset (typeof (DroidAnalytics), "_gaTracker", null);
			Reset (typeof (DroidAnalytics), "_ANgaTracker", null);
			Reset (typeof (AppInfoCache), "_pending", null);
			Reset (typeof (SearchResultActivity), "_resultClickCallbackList", new List<Action<string>> ());
		}

		static void Reset (Type type, string field, object value) => type.GetField (field, BindingFlags.Static | BindingFlags.NonPublic).SetValue (null, value);

		public static bool Has (this System.Collections.Generic.IEnumerable<string> lines, string part) => lines.Any (l => l.Contains (part));
	}
}
