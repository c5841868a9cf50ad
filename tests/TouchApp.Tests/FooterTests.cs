/*
 * Checks the footer web view: loading, the push message counter, link handling including native
 * camera links, the size limit and the rules for hiding it. It also checks FooterNativeUri parsing
 * and PushLogDB counting on their own. CameraLink is also used by PhotoTests to open the photo
 * screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Footer;
using GaldaLin.TouchApp.Viewer.Android;
using SQLite;
using WindowsAzure.Messaging;
using Xunit;

namespace TouchApp.Tests
{
	public class FooterTests
	{
		public const string CameraLink = "native://camera?email=photos%40example.com&prompt=Send%20us%20a%20photo&subject=Photo&message=Hello";

		[Fact]
		public void FooterLoadsGetsTheCounterAndOpensItsLinks ()
		{
			var phone = TestPhone.Start ();
			var footer = (WebView)phone.View ("htmlViewFooter");
			// pushlog.json: messages 1 and 5 days old are within 30 days, the 45 days old one is not.
			Assert.True (Platform.PumpUntil (() => Platform.Shown.Has ("js: htmlViewFooter showCounter('2')") && Platform.Shown.Has (" tags app_1")));
			Assert.Contains (NotificationHub.Registrations, r => r.Tags.Contains ("app_1"));
			Assert.Equal (TestPhone.Site + "footer.html", footer.Url);
			Assert.Equal (ViewStates.Visible, footer.Visibility);

			// An ordinary footer link opens in the main page and leaves the footer on footer.html.
			footer.TapLink (TestPhone.Site + "page2.html");
			Platform.Pump ();
			Assert.Equal ("Second Page", ((WebView)phone.View ("htmlView")).Title);
			Assert.Equal (TestPhone.Site + "footer.html", footer.Url);

			// A native link with an unknown action does nothing. The camera action opens
			// PhotoPreviewActivity with the link as its url extra and the decoded prompt.
			footer.TapLink ("native://other?x=1");
			Platform.Pump ();
			Assert.IsType<MainActivity> (phone.Top);
			footer.TapLink (CameraLink);
			Platform.Pump ();
			Assert.IsType<PhotoPreviewActivity> (phone.Top);
			Assert.Equal (CameraLink, phone.Top.Intent.GetStringExtra ("url"));
			Assert.Equal ("Send us a photo", ((TextView)phone.View ("lbl_prompt")).Text);
		}

		[Fact]
		public void FooterCollapsesAboveTwentyPercentOfTheScreen ()
		{
			var phone = TestPhone.Start ();
			var footer = phone.View ("htmlViewFooter");
			// 20% of 1920px at density 2 is 192dp; 385px truncates to 192dp and stays, 386px is 193dp.
			phone.Run ("measure htmlViewFooter 385");
			Assert.Equal (385, footer.MeasuredHeight);
			phone.Run ("measure htmlViewFooter 386");
			// Above the limit the footer measures to zero height.
			Assert.Equal (0, footer.MeasuredHeight);
		}

		[Theory]
		[InlineData ("0", "footer.html", true)]
		[InlineData ("1", "http://127.0.0.1:9/footer.html", false)]
		public void FooterStaysHiddenForTypeZeroOrWhenUnreachable (string footerType, string footerUrl, bool loads)
		{
			var phone = TestPhone.Start ();
			// The back end's app info replaces the saved one at start, so the change comes as a new one would.
			AppCore.CurrentAppInfo.FooterType = footerType;
			AppCore.CurrentAppInfo.FooterBaseUri = footerUrl.StartsWith ("http") ? footerUrl : TestPhone.Site + footerUrl;
			// The refresh reloads the footer if it is reachable, but with FooterType "0" or an
			// unreachable URL the footer stays Gone.
			var shown = phone.Run ("menu menu_refresh");
			Assert.Equal (loads, shown.Has ("page: htmlViewFooter loaded"));
			Assert.Equal (ViewStates.Gone, phone.View ("htmlViewFooter").Visibility);
		}

		[Fact]
		public void NativeUriParsing ()
		{
			// "&empty" has no value, so it reads as "", while a key that is absent reads as null.
			var uri = FooterNativeUri.Parse (CameraLink + "&empty");
			Assert.Equal ("camera", uri.Action);
			Assert.Equal ("photos@example.com", uri.QueryValues.GetValue ("email"));
			Assert.Equal ("Send us a photo", uri.QueryValues.GetValue ("prompt"));
			Assert.Equal ("", uri.QueryValues.GetValue ("empty"));
			Assert.Null (uri.QueryValues.GetValue ("missing"));
			Assert.Null (FooterNativeUri.Parse ("native://camera").QueryValues.GetValue ("email"));

			Assert.False (FooterNativeUri.IsNativeUri (TestPhone.Site + "page2.html?email=a"));
			Assert.False (FooterNativeUri.IsNativeUri ("camera?email=a"));
			Assert.Throws<ArgumentException> (() => FooterNativeUri.Parse (TestPhone.Site + "page2.html"));
		}

		[Fact]
		public void CounterCountsOnlyNewMessagesWithinTheDaysAsked ()
		{
			string dataDir = TestPhone.NewDataDir ();
			TestPhone.Boot (1, null, dataDir);
			// A separate database file keeps the test's rows apart from the app's own push log.
			var db = new SQLiteConnection (Path.Combine (dataDir, "pushlog-test.db3"));
			var logs = new PushLogDB (db);
			// Message 1 (1 day old on the back end) was seen already; an old new one is outside 30 days.
			db.Insert (new PushLog { Id = 1, SentOn = DateTime.UtcNow.AddDays (-1), IsNew = false });
			db.Insert (new PushLog { Id = 9, SentOn = DateTime.UtcNow.AddDays (-40), IsNew = true });

			// With 30 days, message 2 counts as new, message 1 stays seen, the 45-day message is
			// not stored, and local row 9 at 40 days is outside the window, so the count is 1.
			Task.Run (() => logs.RefreshDataAsync (30)).Wait ();
			Assert.Equal (1, logs.GetNewLogCount ());
			Assert.True (db.Find<PushLog> (2).IsNew);
			Assert.False (db.Find<PushLog> (1).IsNew);
			Assert.Null (db.Find<PushLog> (3));

			// With 3 days even the 5-day message falls outside; with 60 days the count reaches 3.
			Task.Run (() => logs.RefreshDataAsync (3)).Wait ();
			Assert.Equal (0, logs.GetNewLogCount ());
			Task.Run (() => logs.RefreshDataAsync (60)).Wait ();
			Assert.Equal (3, logs.GetNewLogCount ());
			db.Close ();
		}
	}
}
