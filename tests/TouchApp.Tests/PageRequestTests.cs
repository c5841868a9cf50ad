/*
 * Checks how the main page's web view handles a download, the file chooser, geolocation, full
 * screen and new windows. Each test starts from ErrorPromptTests.StartHome and drives the page
 * with "page ..." or tap commands, then reads the phone's log lines and views.
 */
using System.IO;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace TouchApp.Tests
{
	public class PageRequestTests
	{
		[Fact]
		public void AttachmentIsDownloadedWithThePagesUserAgent ()
		{
			const string agent = "TouchApp Test/1.0";
			var phone = ErrorPromptTests.StartHome (info => info.UserAgent = agent);
			// The PDF is downloaded with the user agent from the app info and saved under
			// Download, a toast is shown, and the page stays on Home.
			var shown = phone.Run ($"tap {TestPhone.Site}files/brochure.pdf");
			Assert.True (shown.Has ($"download: started {TestPhone.Site}files/brochure.pdf user-agent=\"{agent}\""));
			Assert.True (shown.Has ("toast: Download started"));
			Assert.True (File.Exists (Path.Combine (Platform.DataDir, "Download", "brochure.pdf")));
			Assert.Equal ("Home", ((WebView)phone.View ("htmlView")).Title);
		}

		[Fact]
		public void FileChooserHandsThePageTheChosenFileOrNothing ()
		{
			var phone = ErrorPromptTests.StartHome ();
			// The chooser raises a GET_CONTENT intent that stays pending. An ok result hands the
			// page the URI, and a cancel hands it nothing and clears the pending intent.
			Assert.True (phone.Run ("page filechooser").Has ("intent: files android.intent.action.GET_CONTENT"));
			Assert.NotNull (Platform.PendingExternal);
			Assert.True (phone.Run ("result ok file:///some/file").Has ("page: htmlView file chooser got file:///some/file"));
			phone.Run ("page filechooser");
			Assert.True (phone.Run ("result cancel").Has ("page: htmlView file chooser got nothing"));
			Assert.Null (Platform.PendingExternal);
		}

		[Fact]
		public void GeolocationPromptAnswersThePage ()
		{
			var phone = ErrorPromptTests.StartHome ();
			string origin = $"http://127.0.0.1:{TestPhone.Port}/";
			var container = (ViewGroup)phone.View ("fragContainer");
			// Each button gives the page a different allow and retain pair and removes the prompt.
			foreach (var (button, answer) in new [] { ("btnAlways", "allow=true retain=true"),
				("btnOnce", "allow=true retain=false"), ("btnNo", "allow=false retain=false") }) {
				phone.Run ("page geolocation");
				Assert.Equal (1, container.ChildCount);
				Assert.Equal (phone.Top.GetString (Resource.String.geoloc_prompt, origin), ((TextView)phone.View ("txtGeoPrompt")).Text);
				Assert.True (phone.Run ($"click {button}").Has ($"page: htmlView geolocation {origin} {answer}"));
				Assert.Equal (0, container.ChildCount);
			}
			// A second request while a prompt is showing does not add another prompt.
			phone.Run ("page geolocation");
			phone.Run ("page geolocation");
			Assert.Equal (1, container.ChildCount);
		}

		[Fact]
		public void FullScreenViewTakesThePlaceOfTheContentUntilBack ()
		{
			var phone = ErrorPromptTests.StartHome ();
			var frame = (ViewGroup)phone.View ("frameMain");
			// Full screen hides linearLayoutMain and puts the page's view into frameMain; back
			// ends it and puts the layout back.
			phone.Run ("page fullscreen");
			Assert.Equal (ViewStates.Gone, phone.View ("linearLayoutMain").Visibility);
			Assert.Equal (ViewStates.Visible, frame.Visibility);
			Assert.Equal (1, frame.ChildCount);
			Assert.True (phone.Run ("back").Has ("page: htmlView fullscreen ended"));
			Assert.Equal (ViewStates.Visible, phone.View ("linearLayoutMain").Visibility);
			Assert.Equal (ViewStates.Gone, frame.Visibility);
			Assert.Equal (0, frame.ChildCount);
			Assert.Equal ("MainActivity", phone.Top.GetType ().Name);
		}

		[Fact]
		public void NewWindowGoesToTheBrowser ()
		{
			var phone = ErrorPromptTests.StartHome ();
			// A request for a new window opens the URL in the browser and leaves the page on Home.
			var shown = phone.Run ($"page window {TestPhone.Site}page2.html");
			Assert.True (shown.Has ($"intent: browser android.intent.action.VIEW data={TestPhone.Site}page2.html"));
			Assert.Equal ("Home", ((WebView)phone.View ("htmlView")).Title);
		}
	}
}
