/*
 * Checks favorites three ways: the menu flow on a started phone, FavoriteDB on a bare SQLite file,
 * and PushImageDownloader.GetPageTitle. FavoritesItem finds the favorites menu item; its icon is
 * star while the current page is saved and star_white otherwise. The first test restarts on the
 * same data folder to show that favorites persist and that ShowFavorites hides the item.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using SQLite;
using Xunit;

namespace TouchApp.Tests
{
	public class FavoriteTests
	{
		static IMenuItem FavoritesItem (StandIn.Device.Phone phone) => phone.Top.OptionsMenu.FindItem (Platform.ResourceId ("Id", "menu_favorites"));

		[Fact]
		public void AddFavoriteShowDetailsOpenDeleteAndKeepAfterRestart ()
		{
			string data = TestPhone.NewDataDir ();
			var phone = TestPhone.Start (1, null, data);
			string home = TestPhone.Site + "index.html", page2 = TestPhone.Site + "page2.html";
			// The first tap saves the current page under its title, with app id 1 and no tenant.
			Assert.True (phone.Run ("menu menu_favorites").Has ("toast: Home added to favorites."));
			var saved = AppCore.FavoriteDB.FindFavoriteByUrl (home);
			Assert.Equal (("Home", 1, (int?)null), (saved.Name, saved.AppId, saved.TenantId));
			Assert.Equal (Resource.Drawable.star, FavoritesItem (phone).Icon.ResourceId);
			// Favorites are kept in touchapp.db3 under the app's files folder.
			Assert.True (File.Exists (Path.Combine (data, "files", "touchapp.db3")));

			phone.Run ($"tap {page2}");
			// The first tap adds page2; the second, now that the page is saved, opens its details
			// with the list of all favorites.
			phone.Run ("menu menu_favorites");
			phone.Run ("menu menu_favorites");
			Assert.IsType<FavoriteDetailsActivity> (phone.Top);
			Assert.Equal ("Second Page", ((TextView)phone.View ("txtName")).Text);
			Assert.Equal (page2, ((TextView)phone.View ("txtFavUrl")).Text);
			Assert.Equal (new [] { "Home", "Second Page" }, ((ListView)phone.View ("lvFavorites")).RowTexts);

			// Picking a row opens that favorite in the main page.
			phone.Run ("item lvFavorites 0");
			Assert.IsType<MainActivity> (phone.Top);
			Assert.Equal ("Home", ((WebView)phone.View ("htmlView")).Title);
			phone.Run ("menu menu_favorites");
			Assert.Equal (home, ((TextView)phone.View ("txtFavUrl")).Text);
			// Deleting returns to MainActivity, removes the row and turns the icon back to
			// star_white.
			phone.Run ("click deletefav");
			Assert.IsType<MainActivity> (phone.Top);
			Assert.False (AppCore.FavoriteDB.IsExists (home));
			Assert.Equal (Resource.Drawable.star_white, FavoritesItem (phone).Icon.ResourceId);

			// Restarted on the same data folder; ShowFavorites false in the app info hides the item. The back end's
			// app info takes the saved copy's place at start, so its API is not reachable here.
			phone = TestPhone.Start (1, info => { info.ShowFavorites = false; info.ApiUrl = "http://127.0.0.1:9/api/"; }, data);
			Assert.Equal (new [] { page2 }, AppCore.FavoriteDB.GetFavorites ().Select (f => f.Url));
			Assert.False (FavoritesItem (phone).IsVisible);
		}

		[Fact]
		public void AddFavoriteRefusesADuplicateFindsAndDeletes ()
		{
			string path = Path.Combine (TestPhone.NewDataDir (), "fav.db3");
			using (var db = new SQLiteConnection (path)) {
				var favorites = new FavoriteDB (db);
				var first = new Favorite { Name = "Home", Url = TestPhone.Site + "index.html", AppId = 1 };
				Assert.True (favorites.AddFavorite (first));
				// A second favorite with the same Url is refused even under another name.
				Assert.False (favorites.AddFavorite (new Favorite { Name = "Again", Url = first.Url, AppId = 1 }));
				Assert.True (favorites.AddFavorite (new Favorite { Name = "Second", Url = TestPhone.Site + "page2.html", AppId = 1, TenantId = 2 }));
				Assert.Equal (2, favorites.GetFavorites ().Count);

				Assert.Equal ("Home", favorites.FindFavorite (first.Id).Name);
				Assert.Equal (2, favorites.FindFavoriteByUrl (TestPhone.Site + "page2.html").TenantId);
				// An id that is not stored gives null rather than throwing.
				Assert.Null (favorites.FindFavorite (first.Id + 100));

				favorites.DeleteFavorite (first.Id);
				Assert.Null (favorites.FindFavorite (first.Id));
				Assert.False (favorites.IsExists (first.Url));
				Assert.Equal (new [] { "Second" }, favorites.GetFavorites ().Select (f => f.Name));
			}
		}

		[Fact]
		public async Task GetPageTitleGivesTheTitleElseEmpty ()
		{
			Assert.Equal ("Second Page", await PushImageDownloader.GetPageTitle (TestPhone.Site + "page2.html"));
			// A page with no title and a page that fails to load both give an empty string.
			Assert.Equal ("", await PushImageDownloader.GetPageTitle (TestPhone.Site + "notitle.html"));
			Assert.Equal ("", await PushImageDownloader.GetPageTitle (TestPhone.Site + "missing.html"));
		}
	}
}
