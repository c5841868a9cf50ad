/*
 * Checks how start-up reacts to app info (a saved web version, the disabled flag, tour flags) and
 * which analytics trackers get each hit. Most tests boot a simulated phone through TestPhone with
 * an app id and an edit to its app info. Some pass a fresh data folder so that a later Boot on the
 * same folder sees what the first one saved. Platform.PumpUntil waits for work the platform does
 * not drive itself, such as the app's own fetches. TrackersOf clears the shared
 * GoogleAnalytics.Hits list first, so each assertion sees only the hits from one action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Gms.Analytics;
using Android.Runtime;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace TouchApp.Tests
{
	public class AppInfoAnalyticsTests
	{
		const string AN = "YOUR_AN_TRACKING_ID", PREVIEW = "YOUR_PREVIEW_PROPERTY_ID";

		/// <summary>
		/// Returns the tracker key of each hit in the order the hits were sent. Hits is static and
		/// keeps growing across calls and tests, so the clear at the start is what limits the
		/// result to this send.
		/// </summary>
		static List<string> TrackersOf (Action send)
		{
			GoogleAnalytics.Hits.Clear ();
			send ();
			return GoogleAnalytics.Hits.Select (h => h.Key).ToList ();
		}

		[Fact]
		public void NewWebVersionIsSavedForTheNextStart ()
		{
			string data = TestPhone.NewDataDir ();
			TestPhone.SaveAppInfo (data, 1, info => info.WebVersion = "0");
			var shown = TestPhone.Boot (0, null, data).Start ();
			// The saved copy says WebVersion 0 while the back end's says 1, and the app shows both
			// before it saves the newer one.
			Assert.True (Platform.PumpUntil (() => Platform.Shown.Has ("Current WebVersion: 0  Webs Webversion: 1")));
			// The save follows a fetch of its own (the app's call, not platform work).
			string saved = Path.Combine (data, "files", "appinfo.xml");
			Assert.True (Platform.PumpUntil (() => File.ReadAllText (saved).Contains ("<WebVersion>1</WebVersion>")));
			Assert.Equal ("1", AppCore.CurrentAppInfo.WebVersion);
			// A reboot on the same folder with no edit reads appinfo.xml back, so "1" here proves
			// the save reached the disk and not only memory.
			TestPhone.Boot (0, null, data);
			Assert.Equal ("1", AppCore.CurrentAppInfo.WebVersion);
		}

		[Fact]
		public void DisabledAppShowsDisabledScreenOnceOnline ()
		{
			// The local copy says not disabled, so the disabled screen later can only come from
			// the back end's app info for app 3 once the phone is online.
			var phone = TestPhone.Boot (3, info => info.Disabled = false);
			// With the network off before Start, no app info request goes out and the phone stays
			// on MainActivity.
			Platform.NetworkOn = false;
			var shown = phone.Start ();
			Assert.False (shown.Has ("apps/3/appinfo"));
			Assert.IsType<MainActivity> (phone.Top);

			phone.Run ("network on");
			phone.Run ("recreate");
			Assert.True (Platform.PumpUntil (() => phone.Top is DisabledAppActivity));
			Assert.Equal ("This app is currently disabled. Please check back later.", ((TextView)phone.View ("txtMessage")).Text);
			// No live MainActivity may remain under the disabled screen, so back cannot return to
			// it.
			Assert.DoesNotContain (Platform.Activities, a => a is MainActivity && !a.IsFinishing);
		}

		[Fact]
		public void TourShowsOnceUntilEnded ()
		{
			string data = TestPhone.NewDataDir ();
			var phone = TestPhone.Boot (1, info => info.ShowTourOnStart = info.ShowWalkThrough = true, data);
			// Offline, so OnStart's refresh doesn't replace these flags by the back end's (off for app 1).
			Platform.NetworkOn = false;
			phone.Start ();
			Assert.IsType<SingleTour> (phone.Top);
			// A tap on the tour image moves to the last page while SingleTour stays on top; only
			// endTourButton leaves it.
			Assert.True (phone.Run ("click tourImage").Has ("Showing tour page 2 of 2"));
			Assert.IsType<SingleTour> (phone.Top);
			phone.Run ("click endTourButton");
			Assert.IsType<MainActivity> (phone.Top);
			// Ending the tour stores tour_shown, and the second boot on the same folder reads it
			// and goes straight to MainActivity.
			Assert.True (PersistentLayer.Instance.GetBool ("tour_shown", false));

			phone = TestPhone.Boot (0, null, data);
			Platform.NetworkOn = false;
			phone.Start ();
			Assert.IsType<MainActivity> (phone.Top);
		}

		[Fact]
		public void TrackersFollowPreviewTrackingAndId ()
		{
			TestPhone.Boot ();
			var analytics = AppCore.Analytics;
			// An event reaches AN twice and the tracker from GATrackingIDAndroid once, and its
			// first hit carries app id "1" in the cd2 dimension. A screen view reaches AN once,
			// and SetAppId sends nothing outside a preview app.
			Assert.Equal (new [] { AN, AN, "UA-0000001-1" }, TrackersOf (() => analytics.SendEvent ("Main", "Refresh")));
			Assert.Equal ("1", GoogleAnalytics.Hits [0].Value ["&cd2"]);
			Assert.Equal (new [] { AN, "UA-0000001-1" }, TrackersOf (() => analytics.SendScreenView ("Main")));
			Assert.Empty (TrackersOf (() => analytics.SetAppId ("7")));

			// Turning off EnableGATrackingIDAndroid, or leaving GATrackingIDAndroid empty, drops
			// the app's own tracker and leaves only the two AN hits.
			TestPhone.Boot (1, info => info.EnableGATrackingIDAndroid = false);
			Assert.Equal (new [] { AN, AN }, TrackersOf (() => AppCore.Analytics.SendPage ("Home")));
			TestPhone.Boot (1, info => info.GATrackingIDAndroid = "");
			Assert.Equal (new [] { AN, AN }, TrackersOf (() => AppCore.Analytics.SendError ("x", false)));

			TestPhone.Boot (1, info => info.EnableGATrackingIDAndroid = false);
			// In a preview app every hit goes only to PREVIEW, and SetAppId sends one hit that
			// carries the new id "7" in cd2.
			AppCore.BundleAppInfo.IsPreviewApp = true;
			Assert.Equal (new [] { PREVIEW }, TrackersOf (() => AppCore.Analytics.SendUrl (TestPhone.Site)));
			Assert.Equal (new [] { PREVIEW }, TrackersOf (() => AppCore.Analytics.SetAppId ("7")));
			Assert.Equal ("7", GoogleAnalytics.Hits [0].Value ["&cd2"]);
		}

		[Fact]
		public void EmptyNamesAreNotSent ()
		{
			TestPhone.Boot ();
			var analytics = AppCore.Analytics;
			// A blank, empty or null screen, page or URL, and an event with a blank category or
			// action, each send no hit.
			Assert.Empty (TrackersOf (() => {
				analytics.SendScreenView (" ");
				analytics.SendPage ("");
				analytics.SendUrl (null);
				analytics.SendEvent ("", "Refresh");
				analytics.SendEvent ("Main", " ");
			}));
		}

		[Fact]
		public void GeoPushDataReadsShortKeys ()
		{
			// The short JSON keys m, r, ln and lt fill Message, Radius, Longitude and Latitude;
			// null input throws ArgumentNullException.
			var data = GeoPushData.FromJson ("{\"m\":\"Near us\",\"r\":2.5,\"ln\":-1.25,\"lt\":52.5}");
			Assert.Equal (("Near us", 2.5, -1.25, 52.5), (data.Message, data.Radius, data.Longitude, data.Latitude));
			Assert.Throws<ArgumentNullException> (() => GeoPushData.FromJson (null));
		}
	}
}
