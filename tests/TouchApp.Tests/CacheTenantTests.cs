/*
 * Checks the offline page cache, the intercepting web client that serves pages from it, and the
 * tenant choice with its persistence and splash image. The end-to-end tests drive a started phone
 * with text commands through phone.Run and then read its views. The others call Cache.Instance,
 * InterceptingWebClient and AppCore.TenantDB directly. Cache.Instance and PersistentLayer are
 * shared instances, so a setting such as Cache.Instance.Enabled carries from one step into the
 * next. Reusing a data folder across starts shows what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Gms.Analytics;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace TouchApp.Tests
{
	public class CacheTenantTests
	{
		/// <summary>
		/// A bare IWebResourceRequest, so ShouldInterceptRequest can be given a URL without a real
		/// WebView. It is always a main-frame GET with no headers.
		/// </summary>
		class Request : Java.Lang.Object, IWebResourceRequest
		{
			public Request (string url) { Url = Android.Net.Uri.Parse (url); }
			public Android.Net.Uri Url { get; }
			public string Method => "GET";
			public bool IsForMainFrame => true;
			public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string> ();
		}

		static WebView Page (StandIn.Device.Phone phone) => (WebView)phone.View ("htmlView");

		[Fact]
		public void PagesSeenOnlineAreServedOfflineWhileTheCacheIsOn ()
		{
			string data = TestPhone.NewDataDir (), page2 = TestPhone.Site + "page2.html";
			var phone = TestPhone.Start (1, null, data);
			phone.Run ($"tap {page2}");
			// The cache stores a page only after it has loaded, so the test waits for the entry
			// before it goes offline.
			Assert.True (Platform.PumpUntil (() => Cache.Instance.GetResponse (page2) != null));
			phone.Run ($"tap {TestPhone.Site}index.html");
			phone.Run ("network off");
			phone.Run ($"tap {page2}");
			// The offline tap still shows page2's title, so the page came from the cache.
			Assert.Equal ("Second Page", Page (phone).Title);

			// Uncached: ConnectionNeeded shows needNetwork, then the failed load's PageError hides it for the prompt.
			var shown = phone.Run ($"tap {TestPhone.Site}tenant2.html");
			Assert.True (shown.Has ("needs connectivity"));
			Assert.Equal ("This page needs a network connection.", ((TextView)phone.View ("htmlStatus")).Text);
			Assert.Equal (ViewStates.Visible, phone.View ("txtErrorPrompt").Visibility);

			phone.Run ("network on");
			phone.Run ("menu menu_settings");
			Assert.True (((ToggleButton)phone.View ("tglBtnCache")).Checked);
			// The click turns the cache off. tenant1 then loads online, and after 500 ms of
			// waiting it is still not in the cache.
			phone.Run ("click tglBtnCache");
			phone.Run ("back");
			phone.Run ($"tap {TestPhone.Site}tenant1.html");
			Assert.Equal ("Tenant One", Page (phone).Title);
			phone.Run ("wait 500");
			Assert.Null (Cache.Instance.GetResponse (TestPhone.Site + "tenant1.html"));

			// On a restart with the same folder the cache stays off, so page2 is not served
			// offline even though it was cached earlier.
			phone = TestPhone.Start (0, null, data);
			phone.Run ("network off");
			phone.Run ($"tap {page2}");
			Assert.NotEqual ("Second Page", Page (phone).Title);
			phone.Run ("menu menu_settings");
			Assert.False (((ToggleButton)phone.View ("tglBtnCache")).Checked);
		}

		[Fact]
		public void ChosenTenantGivesFooterHomeAndNextStart ()
		{
			string data = TestPhone.NewDataDir ();
			var phone = TestPhone.Start (2, null, data);
			// App 2 opens tenant1.html before any tenant has been chosen.
			Assert.Equal (TestPhone.Site + "tenant1.html", Page (phone).Url);
			phone.Run ("menu menu_settings");
			// The list comes from the back end (the app's own call).
			var tenantList = (ListView)phone.View ("lstTenant");
			Assert.True (Platform.PumpUntil (() => tenantList.Adapter?.Count == 2));
			var shown = phone.Run ("item lstTenant 1");
			// Picking row 1 sends a hit whose cd1 dimension is the chosen tenant's id "2", loads
			// footer.html into the footer, and returns to MainActivity.
			Assert.Contains (GoogleAnalytics.Hits, h => h.Key == "UA-0000001-2" && h.Value.TryGetValue ("&cd1", out var t) && t == "2");
			Assert.IsType<MainActivity> (phone.Top);
			Assert.Equal (TestPhone.Site + "footer.html", ((WebView)phone.View ("htmlViewFooter")).Url);
			Assert.True (shown.Has ($"page: htmlView loaded {TestPhone.Site}tenant1.html"));

			// An unreachable address brings up the error prompt, and its Home button goes to the
			// chosen tenant's home page, tenant2.html.
			phone.Run ("tap http://127.0.0.1:1/none.html");
			phone.Run ("click btnHome");
			Assert.Equal (TestPhone.Site + "tenant2.html", Page (phone).Url);

			phone = TestPhone.Start (0, null, data);
			// The restarted page loads asynchronously, so the test waits for a URL before checking
			// that the tenant's home was kept.
			Assert.True (Platform.PumpUntil (() => Page (phone).Url != null));
			Assert.Equal (TestPhone.Site + "tenant2.html", Page (phone).Url);
		}

		[Fact]
		public void InterceptNotesOnlineServesOfflineUnlessHardRefresh ()
		{
			TestPhone.Boot ();
			string cached = TestPhone.Site + "page2.html", other = TestPhone.Site + "tenant2.html";
			// page2 is put in the cache ahead of time, so it is the only URL the client can serve
			// by itself.
			Cache.Instance.ExecuteUpdates (new [] { new BaseCacheRequest (cached) }, CancellationToken.None).Wait ();
			var client = new InterceptingWebClient (true);
			var needed = new List<string> ();
			var noted = new List<string> ();
			client.ConnectionNeeded += (s, e) => needed.Add (e.Url);
			client.PageFinished += (s, e) => noted.AddRange (e.CacheRequest.Select (r => r.Url));
			WebResourceResponse Ask (string url) => client.ShouldInterceptRequest (null, new Request (url));

			// Online, an uncached URL gets null, which leaves the WebView to load it normally.
			Assert.Null (Ask (other));
			client.HardRefresh = true;
			// HardRefresh bypasses the cache even for a cached page.
			Assert.Null (Ask (cached));
			// OnPageFinished reports the finished URL as a cache request, so that it can be
			// stored.
			client.OnPageFinished (null, other);
			Assert.Equal (new [] { other }, noted);

			// Offline with HardRefresh on, even the cached page returns null and raises
			// ConnectionNeeded. With HardRefresh off it is served as text/html, and the uncached
			// page raises ConnectionNeeded again, giving [cached, other].
			client.IsConnected = false;
			Assert.Null (Ask (cached));
			client.HardRefresh = false;
			Assert.Equal ("text/html", Ask (cached).MimeType);
			Assert.Null (Ask (other));
			Assert.Equal (new [] { cached, other }, needed);

			// With the cache off nothing is served, ConnectionNeeded is no longer raised (the
			// count stays at 2), and a finished page yields no cache requests.
			Cache.Instance.Enabled = false;
			Assert.Null (Ask (cached));
			client.IsConnected = true;
			Assert.Null (Ask (other));
			noted.Clear ();
			client.OnPageFinished (null, other);
			Assert.Empty (noted);
			Assert.Equal (2, needed.Count);
		}

		[Fact]
		public void CurrentTenantIsKeptAcrossInstances ()
		{
			string data = TestPhone.NewDataDir ();
			TestPhone.Boot (2, null, data);
			Assert.Null (AppCore.TenantDB.CurrentTenant);
			// The async refresh runs on a pool thread and is blocked on with .Result, and its list
			// order puts Tenant Two at index 1.
			var tenants = System.Threading.Tasks.Task.Run (() => AppCore.TenantDB.RefreshTenantsAsync ()).Result;
			AppCore.TenantDB.CurrentTenant = tenants [1];

			// A new boot on the same folder reads the chosen tenant back, and setting null clears
			// it.
			TestPhone.Boot (0, null, data);
			Assert.Equal ("Tenant Two", AppCore.TenantDB.CurrentTenant.Name);
			AppCore.TenantDB.CurrentTenant = null;
			Assert.Null (AppCore.TenantDB.CurrentTenant);
		}

		[Fact]
		public void SplashIsTheTenantsDownloadedOneElseTheAsset ()
		{
			// Boots, launches and reads the splash ImageView's width before pumping, then pumps to
			// let the work started by the launch finish before the next boot.
			int SplashWidth (string data, int appId)
			{
				TestPhone.Boot (appId, null, data);
				Platform.Launch ();
				int width = ((ImageView)Platform.TopActivity.FindViewById (Platform.ResourceId ("Id", "imgSplash"))).ImageWidth;
				Platform.Pump ();
				return width;
			}
			string data = TestPhone.NewDataDir ();
			TestPhone.Boot (2, null, data);
			var tenants = System.Threading.Tasks.Task.Run (() => AppCore.TenantDB.RefreshTenantsAsync ()).Result;
			AppCore.TenantDB.CurrentTenant = tenants [0];

			// The first launch shows the 8-wide asset and starts a download of
			// tenant_splash_1.png, which also records its URL under KEY_SPLASH_URL. After that,
			// tenant 0 gets the 16-wide downloaded image.
			Assert.Equal (8, SplashWidth (data, 0));
			Assert.True (Platform.PumpUntil (() => File.Exists (Path.Combine (data, "files", "tenant_splash_1.png"))
				&& PersistentLayer.Instance.GetString (TenantDB.KEY_SPLASH_URL, null) != null));
			Assert.Equal (16, SplashWidth (data, 0));

			// Tenant 1 has nothing downloaded, so the asset shows again, and it also shows on a
			// boot with app id 1.
			AppCore.TenantDB.CurrentTenant = tenants [1];
			Assert.Equal (8, SplashWidth (data, 0));
			Assert.Equal (8, SplashWidth (data, 1));
		}
	}
}
