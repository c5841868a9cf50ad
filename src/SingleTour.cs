/*
 * Walks the user through the images in the tour asset folder. OnCreate lists and sorts them, then
 * shows the saved page or the first. A tap on the image advances. Passing the last page or
 * pressing the end button finishes the activity and records tour_shown in the preferences.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Shows the images in Assets/tour one at a time; a tap on the image shows the next.
	/// </summary>
	[Activity (Label = "Tour", ConfigurationChanges = ConfigChanges.Orientation |
		ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class SingleTour : AppCompatActivity
	{
		private const string TAG = "SingleTour";
		private const string TOUR_FOLDER = "tour";
		private const string BUNDLESTATE_PAGE = "page";

		private string[] pages;
		private int page = 0;
		private ImageView tourImage;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView (Resource.Layout.SingleAppTour);

			tourImage = FindViewById<ImageView> (Resource.Id.tourImage);
			tourImage.Click += (s, e) => ShowPage (page + 1);
			FindViewById<Button> (Resource.Id.endTourButton).Click += (s, e) => EndTour ();

			// Numbered names (1.png ... 10.png) sort by length first so they stay in order.
			pages = Assets.List (TOUR_FOLDER).OrderBy (n => n.Length).ThenBy (n => n, StringComparer.Ordinal).ToArray ();
			// After a re-creation, this restores the index saved by OnSaveInstanceState; otherwise
			// it starts at 0.
			ShowPage (savedInstanceState == null ? 0 : savedInstanceState.GetInt (BUNDLESTATE_PAGE, 0));
		}

		protected override void OnStart ()
		{
			base.OnStart ();
			AppCore.Analytics.SendScreenView ("Tour");
		}

		protected override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			outState.PutInt (BUNDLESTATE_PAGE, page);
		}

		private void ShowPage (int index)
		{
			// With an empty folder, ShowPage(0) ends the tour at once. With 3 pages, a tap on
			// index 2 asks for 3 and ends it.
			if (index >= pages.Length) {
				EndTour ();
				return;
			}

			page = index;
			TraceLog.Verbose (TAG, "Showing tour page {0} of {1}", page + 1, pages.Length);
			using (var stream = Assets.Open (TOUR_FOLDER + "/" + pages [page])) {
				tourImage.SetImageBitmap (BitmapFactory.DecodeStream (stream));
			}
		}

		private void EndTour ()
		{
			// Guards against finishing twice, so the flag is written only once.
			if (IsFinishing)
				return;
			PersistentLayer.Instance.Edit ().PutBool ("tour_shown", true).Commit ();
			Finish ();
		}
	}
}
