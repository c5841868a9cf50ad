/*
 * Checks the app's start on a test phone: the home page, footer and menu, the self-hiding toolbar,
 * push intents carrying a url extra, and the choice between saved and bundled app info.
 * TestPhone.Boot prepares a data folder and resets app statics without starting the app, while
 * Start also starts it and waits for the first page. The push-at-start test uses Boot and then
 * launches by hand, so it can set the intent before the activity is recreated.
 */
using System.IO;
using System.Linq;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace TouchApp.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsHomePageFooterAndToolbar ()
		{
			var phone = TestPhone.Boot ();
			phone.Start ();
			var page = (WebView)phone.View ("htmlView");
			// The title and the footer load separately, so the test waits for both.
			Assert.True (Platform.PumpUntil (() => page.Title == "Home" && Platform.Shown.Has ("page: htmlViewFooter loaded")));
			var shown = Platform.Shown;
			Assert.True (shown.Has ("log: V/MainActivity Loading splash"));
			Assert.Equal (ViewStates.Gone, phone.View ("splashLayout").Visibility);
			Assert.True (shown.Has ($"page: htmlViewFooter loaded {TestPhone.Site}footer.html"));
			var menu = phone.Top.OptionsMenu;
			// Each of the four menu items must exist on the top activity's options menu.
			foreach (var id in new [] { "menu_refresh", "menu_favorites", "menu_searchWidget", "menu_settings" })
				Assert.NotNull (menu.FindItem (Platform.ResourceId ("Id", id)));

			// Refresh reloads index.html in the main web view.
			Assert.True (phone.Run ("menu menu_refresh").Has ($"page: htmlView loaded {TestPhone.Site}index.html"));
			phone.Run ($"tap {TestPhone.Site}page2.html");
			Assert.Equal ("Second Page", page.Title);
			// Back returns to the previous page in the same web view.
			phone.Run ("back");
			Assert.Equal ("Home", page.Title);

			// The toolbar hides itself 3 s after it shows (a timer, not platform work).
			var toolbar = phone.View ("settingsLayout");
			Assert.True (Platform.PumpUntil (() => toolbar.Visibility == ViewStates.Gone));
			// A swipe shows the toolbar again, and the next wait proves that the timer hides it
			// once more.
			phone.Run ("swipe 100 900");
			Assert.Equal (ViewStates.Visible, toolbar.Visibility);
			Assert.True (Platform.PumpUntil (() => toolbar.Visibility == ViewStates.Gone));
		}

		[Fact]
		public void PushIntentLoadsItsUrlOrHandsItToTheBrowser ()
		{
			var phone = TestPhone.Start ();
			var page = (WebView)phone.View ("htmlView");
			phone.Run ($"intent url={TestPhone.Site}page2.html");
			Assert.Equal ("Second Page", page.Title);

			// With exturl=true the url goes to the browser as a VIEW intent, and the page stays as
			// it was.
			var shown = phone.Run ($"intent url={TestPhone.Site}index.html exturl=true");
			Assert.True (shown.Has ($"intent: browser android.intent.action.VIEW data={TestPhone.Site}index.html"));
			Assert.Equal ("Second Page", page.Title);

			// An empty url, or no url extra at all, loads nothing.
			Assert.False (phone.Run ("intent url=").Has ("page: htmlView"));
			Assert.False (phone.Run ("intent other=1").Has ("page: htmlView"));
		}

		[Fact]
		public void PushIntentAtStartTakesThePlaceOfTheHomePage ()
		{
			var phone = TestPhone.Boot ();
			Platform.Launch ();
			Platform.Pump ();
			var intent = new Android.Content.Intent ();
			intent.PutExtra ("url", TestPhone.Site + "page2.html");
			// The recreated activity starts with this intent, so its url extra replaces the home
			// page.
			phone.Top.Intent = intent;
			Platform.Recreate ();
			Assert.True (Platform.PumpUntil (() => ((WebView)phone.View ("htmlView")).Title == "Second Page"));
		}

		[Fact]
		public void AppInfoIsTheSavedCopyElseTheBundle ()
		{
			string data = TestPhone.NewDataDir ();
			TestPhone.SaveAppInfo (data, 1, info => info.WebVersion = "saved");
			// An appId of 0 skips saving, so the file saved above is the only app info in this
			// folder.
			TestPhone.Boot (0, null, data);
			Assert.Equal ("saved", AppCore.CurrentAppInfo.WebVersion);
			Assert.Equal ("1", AppCore.BundleAppInfo.WebVersion);

			// A fresh folder with nothing saved falls back to the bundle's own instance.
			TestPhone.Boot (0);
			Assert.Same (AppCore.BundleAppInfo, AppCore.CurrentAppInfo);
			Assert.Equal ("http://127.0.0.1:8085/site/index.html", AppCore.CurrentAppInfo.WebUrl);
		}
	}
}
