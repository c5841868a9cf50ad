/*
 * Screen that opens on the favorite matching the intent's FavoriteUrl extra, showing its name and
 * URL and a delete button only when one was found, above a list of every favorite by name, or by
 * URL when the name is blank. The list is loaded once in OnCreate and its order matches the
 * adapter's rows, which FavoriteClick relies on to map a tapped position back to a Favorite.
 * Deleting or choosing a favorite sends an analytics event and finishes the screen; choosing
 * starts MainActivity with the favorite's id as FavId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Shows the favorite of the current page (extra "FavoriteUrl") with a delete button, and the
	/// list of all favorites to open one in the main screen.
	/// </summary>
	[Activity (Label = "Favorites", ParentActivity = typeof(MainActivity), ConfigurationChanges = ConfigChanges.Orientation |
		ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class FavoriteDetailsActivity : AppCompatActivity
	{
		private const string TAG = "FavoriteDetailsActivity";

		private Favorite favorite;
		private List<Favorite> favorites;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.FavoriteDetails);

			string url = Intent.GetStringExtra ("FavoriteUrl");
			// A missing or unknown URL leaves favorite null, so the labels show empty text and the
			// delete button is hidden.
			favorite = string.IsNullOrEmpty (url) ? null : AppCore.FavoriteDB.FindFavoriteByUrl (url);

			Button deletefav = FindViewById<Button> (Resource.Id.deletefav);
			FindViewById<TextView> (Resource.Id.txtName).Text = favorite == null ? string.Empty : favorite.Name;
			FindViewById<TextView> (Resource.Id.txtFavUrl).Text = favorite == null ? string.Empty : favorite.Url;
			deletefav.Visibility = favorite == null ? ViewStates.Gone : ViewStates.Visible;
			deletefav.Click += DeleteClick;

			favorites = AppCore.FavoriteDB.GetFavorites ();
			ListView lvFavorites = FindViewById<ListView> (Resource.Id.lvFavorites);
			lvFavorites.Adapter = new ArrayAdapter<string> (this, global::Android.Resource.Layout.SimpleListItem1,
				favorites.Select (f => string.IsNullOrWhiteSpace (f.Name) ? f.Url : f.Name).ToList ());
			lvFavorites.ItemClick += FavoriteClick;
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			AppCore.Analytics.SendScreenView ("Favorites");
		}

		private void DeleteClick (object sender, EventArgs e)
		{
			if (favorite == null)
				return;

			TraceLog.Info (TAG, "Deleting favorite {0} {1}", favorite.Id, favorite.Url);
			AppCore.FavoriteDB.DeleteFavorite (favorite.Id);
			AppCore.Analytics.SendEvent ("Favorites", "Delete Favorite", favorite.Url);
			// Closing here keeps the screen from showing a favorite that no longer exists.
			Finish ();
		}

		private void FavoriteClick (object sender, AdapterView.ItemClickEventArgs e)
		{
			// Position indexes the list captured in OnCreate, the same list the adapter's rows
			// were built from.
			Favorite chosen = favorites [e.Position];
			AppCore.Analytics.SendEvent ("Favorites", "Open Favorite", chosen.Url);

			Intent i = new Intent (this, typeof(MainActivity));
			i.PutExtra ("FavId", chosen.Id);
			StartActivity (i);
			Finish ();
		}
	}
}
