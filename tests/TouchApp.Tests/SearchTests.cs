/*
 * Drives search end to end on a test phone. The first test waits for the search widget to be
 * ready, submits a query, and opens a result from the results screen's web view in the main view.
 * It then points the API somewhere unreachable and checks the error toast and log. The second test
 * calls the API client directly to check which apps have search and how a query is escaped, then
 * starts app 2 and expects search hidden. Both use Platform.PumpUntil to wait on the app's
 * asynchronous work.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Gms.Analytics;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using GaldaLin.TouchApp.Viewer.Android;
using GaldaLin.TouchApp.Viewer.API;
using Xunit;

namespace TouchApp.Tests
{
	public class SearchTests
	{
		/// <summary>
		/// Looks the item up on whichever activity is on top when called, so its result follows
		/// phone.Top.
		/// </summary>
		static IMenuItem SearchItem (StandIn.Device.Phone phone) => phone.Top.OptionsMenu.FindItem (Platform.ResourceId ("Id", "menu_searchWidget"));

		[Fact]
		public void SearchShowsResultsAndATappedResultOpensInTheMainView ()
		{
			var phone = TestPhone.Start ();
			var item = SearchItem (phone);
			var searchView = (SearchView)item.ActionView;
			Assert.True (item.IsVisible);
			Assert.Equal (ViewStates.Visible, searchView.Visibility);
			// The search view takes queries once the back end has said search is on (the app's own call).
			var submit = typeof (SearchView).GetField ("QueryTextSubmit", BindingFlags.Instance | BindingFlags.NonPublic);
			// The private field is non-null once a submit handler is attached; on timeout the
			// message lists every shown line.
			Assert.True (Platform.PumpUntil (() => submit.GetValue (searchView) != null), string.Join ("\n", Platform.Shown));

			phone.Run ("search Second");
			// Submitting logs an analytics hit whose "&ea" parameter is "Search App".
			Assert.Contains (GoogleAnalytics.Hits, h => h.Value.TryGetValue ("&ea", out var a) && a == "Search App");
			Assert.False (searchView.HasFocus);
			var results = Assert.IsType<SearchResultActivity> (phone.Top);
			Assert.Equal ("Second", results.Intent.GetStringExtra ("searchTerm"));
			var list = (WebView)phone.View ("webView");
			Assert.True (Platform.PumpUntil (() => list.Url == TestPhone.Site + "search?q=Second"));
			Assert.Contains (TestPhone.Site + "page2.html", list.Links);
			Assert.DoesNotContain (TestPhone.Site + "notitle.html", list.Links);

			phone.Run ($"tap {TestPhone.Site}page2.html");
			Assert.IsType<MainActivity> (phone.Top);
			// Opening a result finishes the results activity, so only the main view is left.
			Assert.DoesNotContain (results, Platform.Activities);
			Assert.Equal ("Second Page", ((WebView)phone.View ("htmlView")).Title);

			// A bare "search" with no term starts no activity.
			Assert.False (phone.Run ("search").Has ("activity: start"));
			Assert.IsType<MainActivity> (phone.Top);

			// The back end out of reach (once the main view's own app info refresh is done): the results screen says so.
			Assert.True (Platform.PumpUntil (() => Platform.Shown.Count (l => l.Contains ("App info updated")) == 2));
			// BaseUrl is static and stays changed for later calls, which is why the other test
			// sets it again before using the API.
			ANApi.BaseUrl = "http://127.0.0.1:9/api/";
			phone.Run ("search Second");
			Assert.True (Platform.PumpUntil (() => Platform.Shown.Has ("toast: Unable to get search results.")), string.Join ("\n", Platform.Shown));
			// The failure is also logged with the exception type that caused it.
			Assert.True (Platform.Shown.Has ("E/SearchActivity Unexpected HttpRequestException in getSearchResults"));
		}

		[Fact]
		public async Task SearchIsOnlyWhereTheBackEndEnablesItWithTheQueryEscaped ()
		{
			ANApi.BaseUrl = TestPhone.Api;
			Assert.True (await ANApi.FetchHasSearchEngineAsync (1));
			Assert.False (await ANApi.FetchHasSearchEngineAsync (2));
			// Each reserved character is percent-encoded: space becomes %20, & becomes %26, é
			// becomes its UTF-8 bytes %C3%A9, and ? becomes %3F.
			Assert.Equal (TestPhone.Site + "search?q=photos%20%26%20caf%C3%A9%3F", await ANApi.FetchSearchUrlAsync (1, "photos & café?"));

			var phone = TestPhone.Start (2);
			// Hiding happens only after the app's own availability check returns, so the test has
			// to wait for it.
			Assert.True (Platform.PumpUntil (() => !SearchItem (phone).IsVisible));
			Assert.Equal (ViewStates.Gone, SearchItem (phone).ActionView.Visibility);
		}
	}
}
