/*
 * Hosts the app's main web content in a WebView, with a second WebView as a footer, a toolbar
 * (favorites, search, refresh, settings), a splash overlay and a settings bar revealed by a
 * downward fling. OnCreate wires the layout, the gesture detector and, through SetupWebview, the
 * chrome, view and footer clients, then registers a connectivity receiver before loading either a
 * push-supplied URL or the home URL, and then the footer. Client events (PageStarted, PageLoaded,
 * PageError, PageSSLError) update shared fields such as _pageURL, _pageTitle, hadLoadError and
 * errorFrag, which the favorites menu, the back button and the settings-hide timer read.
 * SetupWebview must run before the receiver is built and before any load, because it creates the
 * clients those steps use. One cancellation source created in OnStart and cancelled in OnStop
 * bounds cache updates, and a second one under the same lock schedules hiding of the settings bar.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Webkit;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Animation;
using Android.Media;
using System.Threading;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// SingleTask routes later launches, such as push notification intents, to OnNewIntent on the
	/// existing instance. The listed configuration changes are handled in place, so rotation does
	/// not recreate the activity or reload the WebView.
	/// </summary>
	[Activity (MainLauncher = true, Icon= "@drawable/icon", LaunchMode = LaunchMode.SingleTask,
			HardwareAccelerated = true, ConfigurationChanges = ConfigChanges.Orientation |
				ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
	public class MainActivity : AppCompatActivity, IConnectivityListener,
		IDownloadListener, View.IOnTouchListener
	{
		private const string TAG = "MainActivity";
		/// <summary>
		/// Home URL chosen in SetupWebview: the app-info web URL, replaced by the current tenant's
		/// URL in multi-tenant mode when that URL is not blank.
		/// </summary>
		String sHomeUrl = "";
		private WebView htmlView;
		private FooterView footerView;
		private TextView htmlStatus;
		private ProgressBar loadingSpinner;
		private ConnectivityReceiver connReceiver;
		private ImageView refreshPullDown;
		private ProgressBar webProgress;
		/// <summary>
		/// Set in OnCreateOptionsMenu and stays null until the menu is created.
		/// </summary>
		private IMenuItem menuFavorites = null;
		private GeoLocPromptFragment geoFrag = null;
		/// <summary>
		/// Holds the single error fragment that PageError or the first-page SSL error adds;
		/// RemoveFragment clears it.
		/// </summary>
		private ErrorPromptFragment errorFrag = null;
		private CancellationTokenSource cts = null;
		public string sFooterUrl = null;
		/// <summary>
		/// Set by PageError and by the first-page SSL error path, and cleared by every navigation
		/// helper. PageLoaded leaves the error fragment on screen while it is true.
		/// </summary>
		private bool hadLoadError = false;
		private DelegatingWebChromeClient chromeClient;
		private DelegatingWebViewClient webViewClient;
		private FooterWebViewClient footerWebViewClient;
		protected bool mIsOnline = false;
		private bool pleaseRefresh = false;
		private bool showingSplash = true;
		/// <summary>
		/// Y position where a move began while the page was scrolled to the top inside the
		/// pull-down touch area. It is null when no such pull is in progress and is reset on finger
		/// up.
		/// </summary>
		private float? htmlScrollOffset = null;
		/// <summary>
		/// Pull distances in pixels, all computed in OnCreate as fractions of the screen height.
		/// </summary>
		private float _pullLimit = 0;
		private float _pullLimitThreshold = 0;
		private float _pullDownTouchArea = 0;
		private float _pullHeaderLimit = 0;
		private String _pageTitle = "";
		private String _pageURL = "";
		/// <summary>
		/// Set when the favorites button is pressed before any page URL is known; PageLoaded then
		/// performs the save. PageStarted, PageError and PageSSLError drop the request.
		/// </summary>
		private bool _saveWithWebviewTitle = false;
		/// <summary>
		/// Set before opening the favorites screen, so OnStart re-checks on return whether the
		/// current page is still saved.
		/// </summary>
		private bool _resetFavoriteIcon = false;

		//SearchView Code Start
		private IMenuItem menuSearchWidget = null;
		private global::Android.Support.V7.Widget.SearchView searchView = null;
		/// <summary>
		/// Guards both cancellation sources, cts and _cancelHideSettings, against lifecycle calls
		/// and the timer continuation.
		/// </summary>
		private readonly object _lock = new object();
		private const int SETTINGS_HIDE_DELAY_MS = 3000;
		private const int SETTINGS_HIDE_DELAY_WITH_SEARCHBAR_OPEN = 4000;
		/// <summary>
		/// Token source for the pending settings-bar hide. It is replaced each time
		/// QueueHideSettings runs, so only the most recent request can hide the bar.
		/// </summary>
		private CancellationTokenSource _cancelHideSettings = null;
		public LinearLayout settingsLayout = null;
		/// <summary>
		/// Minimum vertical fling velocity, in pixels per second, set in OnCreate to 3.5 times the
		/// screen dpi; for example, 420 dpi gives 1470.
		/// </summary>
		private float _minFlingPixels = 0;
		//SearchView Code End //

		private ObjectAnimator htmlViewAnimator = null;
		/// <summary>
		/// Both animators are built lazily in SlideHtmlView from the settings bar height at first
		/// use.
		/// </summary>
		private ObjectAnimator htmlViewAnimatorReverse = null;

		//File Chooser stuff
		const int FILECHOOSER_RESULTCODE_API_21 = 5;
		/// <summary>
		/// These request codes tell OnActivityResult which callback format to deliver: code 5 for
		/// ShowFileChooser, code 4 for OpenFileChooser.
		/// </summary>
		const int FILECHOOSER_RESULTCODE_API_16 = 4;
		/// <summary>
		/// OnRequestPermissionsResult returns silently for this code and only logs any other.
		/// </summary>
		const int PERMISSION_REQUESTCODE_SMS = 1;
		/// <summary>
		/// Pending WebView file-chooser callback. It is set by OpenFileChooser or ShowFileChooser,
		/// then completed once and cleared in OnActivityResult.
		/// </summary>
		IValueCallback mUploadMessage;
		/// <summary>
		/// Used as the chooser result when an OK result arrives without a data intent, then
		/// cleared.
		/// </summary>
		global::Android.Net.Uri mCapturedImageURI;
		// End FileChooser

		int _favId = 0;
		
		/// <summary>
		/// Its height is used as the vertical offset that places toasts just under the favorites
		/// button.
		/// </summary>
		private global::Android.Support.V7.Widget.Toolbar _toolBar;
		private GestureDetector _gestureDetector;
		private GestureDelegator _gestureDelegator;

		/// <summary>
		/// Starts the five-second splash timer, finds the views, derives the pull thresholds from
		/// screen height, sets up the toolbar and gesture detector, and sends a first-launch
		/// analytics event. With no app info it shows a non-cancelable dialog and stops before any
		/// WebView setup. Otherwise it reads connectivity, loads the splash image and configures
		/// the WebViews. When a network exists it may refresh the app info, then registers the
		/// receiver and loads the push URL or home page and the footer. Push and search
		/// registration come last. Being async void, the steps after each await resume later.
		/// </summary>
		protected override async void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			SetContentView (Resource.Layout.Main);
			showingSplash = true;
			// The splash hides after five seconds even when no page finishes; PageLoaded,
			// PageError and CustomViewShown can hide it sooner.
			queHideSplash();

			htmlView = FindViewById<WebView> (Resource.Id.htmlView);
			footerView = FindViewById<FooterView> (Resource.Id.htmlViewFooter);
			htmlStatus = FindViewById<TextView> (Resource.Id.htmlStatus);
			loadingSpinner = FindViewById<ProgressBar> (Resource.Id.loadingSpinner);
			webProgress = FindViewById<ProgressBar> (Resource.Id.webProgress);
			settingsLayout = FindViewById<LinearLayout>(Resource.Id.settingsLayout);

			refreshPullDown = FindViewById<ImageView> (Resource.Id.imgRefreshPullDown);

			// Example on a 2000 pixel tall screen: pull limit 700, header fling zone 600,
			// threshold 80 and pull-down touch area 400 pixels.
			_pullLimit = Resources.DisplayMetrics.HeightPixels * 0.35f;
			_pullHeaderLimit = Resources.DisplayMetrics.HeightPixels * 0.3f;
			_pullLimitThreshold = Resources.DisplayMetrics.HeightPixels * 0.04f;
			_pullDownTouchArea = Resources.DisplayMetrics.HeightPixels * 0.2f;
			_minFlingPixels = ((int)Resources.DisplayMetrics.DensityDpi * 3.5f);

			// Footer height limit in dp: 20 percent of the screen height, converted from pixels.
			// For example, 2000 px at density 2.625 gives 400 / 2.625, truncated to 152 dp.
			footerView.Footer_Too_High_DP = (int)((Resources.DisplayMetrics.HeightPixels * 0.2f) / Resources.DisplayMetrics.Density);

			_toolBar = FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(_toolBar);
			SupportActionBar.Title = string.Empty;
			SupportActionBar.SetIcon(Resource.Drawable.icon);

			// The delegator turns detector callbacks into events; only the fling handler does any
			// work.
			_gestureDelegator = new GestureDelegator();
			_gestureDelegator.ScrollEvent += OnScrollGesture;
			_gestureDelegator.FlingEvent += OnFlingGesture;

			_gestureDetector = new GestureDetector(this, _gestureDelegator);

			// The flag is stored only after the event is sent, so the event fires once until the
			// stored flag is removed.
			if(!PersistentLayer.Instance.GetBool("First Load",false))
            {
				TraceLog.Verbose(TAG, "App downloaded for the first time");
				//Let's send an event that they downloaded the app
				AppCore.Analytics.SendEvent("App Downloaded", "First Load");
				PersistentLayer.Instance.Edit().PutBool("First Load",true).Commit();
            }

			QueueHideSettings();

			htmlView.SetOnTouchListener(this);

			// Without app info nothing can be configured, so this returns before the WebViews, the
			// receiver or any load are set up.
			if (AppCore.CurrentAppInfo == null)
			{
				new global::Android.Support.V7.App.AlertDialog.Builder(this)
					.SetTitle("Critical Error")
					.SetMessage("Could not read appinfo.xml file.")
					.SetCancelable(false)
					.Show();

				TraceLog.Error(TAG, "Could not read appinfo.xml file. Check the built apk for an appinfo.xml in the Assets folder");
				return;
			}

			var connManager = (ConnectivityManager) GetSystemService (ConnectivityService);

			// A missing connectivity service and no active network both count as offline.
			var netInfo = connManager == null ? null : connManager.ActiveNetworkInfo;
			if (netInfo != null) {
				mIsOnline = netInfo.IsConnectedOrConnecting;
			} else {
				mIsOnline = false;
			}

			loadSplash ();
		
			// Must run before the receiver below is built, because it creates webViewClient and
			// footerWebViewClient.
			SetupWebview ();

			//Check for app info updates
			if (((ConnectivityManager)GetSystemService(ConnectivityService)).ActiveNetworkInfo != null)
			{
				TraceLog.Verbose(TAG, "Fetching app info to check webversion.");
				AppInfo newinfo = await AppInfoCache.GetAppInfoAsync();
				TraceLog.Verbose(TAG, "Finished retrieving app info.");

				// A null fetch result leaves the current info in place. A differing WebVersion
				// makes UpdateAppInfo run with true.
				if (newinfo != null)
				{
					TraceLog.Verbose(TAG, "Current WebVersion: " + AppCore.CurrentAppInfo.WebVersion +
						"  Webs Webversion: " + newinfo.WebVersion);

					if (AppCore.CurrentAppInfo.WebVersion != newinfo.WebVersion)
						await AppInfoCache.UpdateAppInfo(true);	//If so, save the updated info.
				}
			}

			// The receiver gets the initial online state, this activity as its listener and both
			// WebView clients.
			connReceiver = new ConnectivityReceiver(mIsOnline, this, webViewClient, footerWebViewClient);
			connReceiver.RegisterSelf(this);

			//Check if we have an intent that has a push url in it
			//if so, load it instead
			if(HandlePushIntent(Intent) == false)
				htmlView.LoadUrl(sHomeUrl);

			//Load our footer
			LoadFooter();

			try
			{
				// Push registration failures are only logged, so startup continues.
				await Push.FcmAzure.RegisterAzureAsync(this, null);
			}
			catch(Exception e)
			{
				TraceLog.Unexpected(TAG, e, nameof(OnCreate));
			}

            try
            {
                // The method is async void, so this catch sees only failures raised before its
                // first await; later failures go to its own catch.
                setSearchViewProperties();
            }
            catch (Exception ex)
            {
                TraceLog.Unexpected(TAG, ex, "OnCreate");
            }
        }

        /// <summary>
        /// Inflates the menu and keeps the favorites item and search view that other methods read.
        /// With a persistent header, the page is pushed down by the settings bar height and
        /// shortened by twice that height plus 35 pixels; for example, a 2000 px screen and a 150
        /// px bar give 2000 - 300 - 35 = 1665.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.main, menu);
            menuFavorites = menu.FindItem(Resource.Id.menu_favorites);
            //SearchView Code
            menuSearchWidget = menu.FindItem(Resource.Id.menu_searchWidget);
            searchView = menuSearchWidget.ActionView.JavaCast<global::Android.Support.V7.Widget.SearchView>();
            searchView.QueryHint = "Search Site";

            InitializeFavoritesMenu();

            if (AppCore.CurrentAppInfo.PersistentHeader)
            {
                htmlView.TranslationY = settingsLayout.Height;
                htmlView.LayoutParameters.Height = Resources.DisplayMetrics.HeightPixels - (settingsLayout.Height * 2) - 35;
            }

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// For favorites when the current URL is not saved: with a known title it saves at once,
        /// with only a URL it fetches the title first, and with neither it defers the save to the
        /// next PageLoaded and shows a toast. When the URL is already saved, it opens the favorites
        /// screen instead.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if ((item != null) && (item.ItemId == Resource.Id.menu_refresh))
            {
                AppCore.Analytics.SendEvent("Main", "Refresh");
                ReloadPage();
            }
            else if ((item != null) && (item.ItemId == Resource.Id.menu_settings))
            {
                AppCore.Analytics.SendEvent("Main", "Settings");
                StartActivity(typeof(SettingsActivity));
            }
            else if ((item != null) && (item.ItemId == Resource.Id.menu_favorites))
            {
                if (!AppCore.FavoriteDB.IsExists(_pageURL))
                {
                    //user is not on a favorite so ask
                    //if he wants it to be added to
                    //the list
                    if (!string.IsNullOrEmpty(_pageTitle))
                        SaveFavorites(); //current page has title, save favority and icon.
                    else if (!string.IsNullOrEmpty(_pageURL))
                        SaveWithTitle(); //page has URL but no title yet, Asynchronously get title then save favority and icon.
                    else
                    {
                        _saveWithWebviewTitle = true;//set this var to wait until the webview page loads with its title, then save.

                        //Show a bread to let the user know to wait a few secs.
                        string text = string.Format("Getting Page Info...");

                        Toast toast = Toast.MakeText(this, text, ToastLength.Short);
                        toast.SetGravity(GravityFlags.Right | GravityFlags.Top, 0, _toolBar.Height);//Place it under our fav button.
                        toast.Show();
                    }
                }
                else
                {
                    //user is on a favorite so ask
                    //if he wants to goo to favorites
                    //screen.
                    StartFavoritesActivity();
                }
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Sets _resetFavoriteIcon so OnStart updates the star after the user may have removed this
        /// page on the favorites screen.
        /// </summary>
        private void StartFavoritesActivity()
        {
            AppCore.Analytics.SendEvent("Main", "Favorites", _pageURL);

            //Go to favorites screen.
            Intent i = new Intent(this, typeof(FavoriteDetailsActivity));
            i.PutExtra("FavoriteUrl", _pageURL);
            _resetFavoriteIcon = true; // set it to true to update the source of the favorite icon
            StartActivity(i);
        }

        /// <summary>
        /// Receives later launches of this SingleTask activity. Intent is replaced first so later
        /// reads see the new extras, and a disabled app redirects and stops here. A push URL is
        /// loaded first; a non-zero FavId then loads that favorite after clearing _pageURL, so an
        /// intent carrying both ends on the favorite.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            this.Intent = intent;
            base.OnNewIntent(intent);
            if (IsFinishing || HandleDisabled())
                return;

            HandlePushIntent(intent);

            _favId = this.Intent.GetIntExtra("FavId", 0);
            if(_favId != 0)
            {
                _pageURL = string.Empty;
                htmlView.LoadUrl(AppCore.FavoriteDB.FindFavorite(_favId).Url);
            }
        }

        /// <summary>
        /// Updates the star after a return from the favorites screen, creates the cache
        /// cancellation source, and shows the needs-network bar only when offline with app type 1.
        /// It then awaits an app-info update; if that disables the app, the activity is replaced
        /// and the rest is skipped. Finally it applies favorites visibility and opens the tour when
        /// it has not been shown and both app-info flags allow it.
        /// </summary>
        protected override async void OnStart ()
        {
			base.OnStart ();
			AppCore.Analytics.SendScreenView("Main");

            if (_resetFavoriteIcon)
            {
                _resetFavoriteIcon = false; // set it back to default
                // Only the unsaved case changes the icon here; a page that is still saved keeps
                // its filled star.
                if (!AppCore.FavoriteDB.IsExists(_pageURL))
                    menuFavorites.SetIcon(Resource.Drawable.star_white);
            }

			SetupCancelSource ();


			if (!mIsOnline && AppCore.CurrentAppInfo.AppType == 1)
			{
				showStatusbar (Resource.String.needNetwork);
			}
			else
			{
				hideStatusbar ();
			}

			try
			{
				await DisabledAppActivity.UpdateAppInfo (this);
				if(HandleDisabled())
					return;
			}
			catch(Exception e)
			{
				TraceLog.Unexpected (TAG, e, "OnStart");
			}
            if (null != menuFavorites)
            {
                if (AppCore.CurrentAppInfo.ShowFavorites == true)
                {
                    menuFavorites.SetVisible(true);
                }
                else
                {
                    menuFavorites.SetVisible(false);
                }
            }

			if ((PersistentLayer.Instance.GetBool("tour_shown", false) == false) &&
				AppCore.CurrentAppInfo.ShowTourOnStart && AppCore.CurrentAppInfo.ShowWalkThrough)
			{
				StartActivity (typeof(SingleTour));
			}
        }

		/// <summary>
		/// Re-reads connectivity, since OnPause unregistered the receiver and changes made while
		/// paused were not received. It then re-registers the receiver and resumes the WebView and
		/// its timers. A stored refresh flag is cleared before it acts, so it fires once and
		/// reloads the footer and the page. Lastly it refreshes the push log and badge count.
		/// </summary>
		protected override async void OnResume ()
		{
			base.OnResume ();

			if (connReceiver != null) {
				bool isOnline = false;
				NetworkInfo ni = ((ConnectivityManager) GetSystemService (ConnectivityService)).ActiveNetworkInfo;
				if (ni != null) {
					isOnline = ni.IsConnectedOrConnecting;
				}
				connReceiver.SetNetworkAvailability (isOnline);
				connReceiver.RegisterSelf (this);
			}
			htmlView.OnResume ();
			htmlView.ResumeTimers ();

			if (PersistentLayer.Instance.GetBool ("KEY_WEBVIEW_REFRESH", false)) {
				PersistentLayer.Instance.Edit ().PutBool ("KEY_WEBVIEW_REFRESH", false).Commit ();
				LoadFooter ();
				htmlView.Reload ();
			}

			await LoadPushLog ();
		}

		/// <summary>
		/// Mirrors OnResume: it stops connectivity broadcasts and pauses the WebView. PauseTimers
		/// pauses JavaScript timers for every WebView in the process, not just this one.
		/// </summary>
		protected override void OnPause ()
		{
			base.OnPause ();

			if (connReceiver != null) {
				connReceiver.UnregisterSelf (this);
			}

			if (htmlView != null) {
				htmlView.OnPause ();
				htmlView.PauseTimers ();
			}
		}

		/// <summary>
		/// Cancelling cts stops any running cache update, and OnStart creates a new source. A
		/// fullscreen custom view is closed so it is not left showing.
		/// </summary>
		protected override void OnStop ()
		{
			base.OnStop ();

			RemoveCancelSource ();

			if(chromeClient.IsCustomViewShowing)
				chromeClient.OnHideCustomView();
		}

		/// <summary>
		/// Cancels the pending settings hide, detaches every client and listener from both
		/// WebViews, and drops the view references. Callbacks that test for null fields, such as
		/// QueueHideSettings and ConnectivityChanged, then stop acting on released views.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			CancelHideSettings ();

			_gestureDelegator = null;
			_gestureDetector = null;

			htmlView.SetWebChromeClient (null);
			htmlView.SetWebViewClient (null);
			htmlView.SetOnTouchListener (null);
			htmlView.SetDownloadListener (null);

			footerView.SetWebViewClient (null);

			chromeClient = null;
			webViewClient = null;
			connReceiver = null;
			htmlView = null;
			loadingSpinner = null;
			htmlStatus = null;
			footerView = null;
			footerWebViewClient = null;
			htmlStatus = null;
			settingsLayout = null;
			refreshPullDown = null;
			webProgress = null;
			geoFrag = null;
		}

		/// <summary>
		/// While the error fragment exists, back walks history and clears hadLoadError so the next
		/// good load can remove the fragment. Otherwise it first closes a fullscreen custom view,
		/// then walks history, and leaves the activity only when there is no history.
		/// </summary>
		public override void OnBackPressed ()
		{
			//If we are currently showing the error fragment and we can go back
			//then go back.
			if (errorFrag != null)
			{
				if (htmlView.CanGoBack ())
				{
					htmlView.GoBack ();
					hadLoadError = false;
				}
				else
					base.OnBackPressed ();
			}
			else
			{
				if (chromeClient.IsCustomViewShowing)
				{
					chromeClient.OnHideCustomView ();
				}
				else
				{
					//if we cannot go back, let the system handle back press
					if (htmlView.CanGoBack () == false)
						base.OnBackPressed ();
					else
						htmlView.GoBack ();
				}
			}
		}

      
        /// <summary>
        /// Chooser results complete the pending WebView callback once, in the format its API
        /// expects: a Uri array for code 5 and a single Uri for code 4. A cancelled result sends
        /// null, which releases the page's chooser. Any other OK result that carries a url extra
        /// loads that URL in the main WebView.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (IsFinishing || HandleDisabled())
                return;

            //if it is a webview file chooser result
            //then send the result to the file chooser call back
            if (requestCode == FILECHOOSER_RESULTCODE_API_16 ||
                requestCode == FILECHOOSER_RESULTCODE_API_21)
            {
                bool isNewFileChooser = requestCode == FILECHOOSER_RESULTCODE_API_21;

                // With no pending callback there is nothing to complete.
                if (this.mUploadMessage == null)
                    return;

                Java.Lang.Object result = null;
                if (resultCode == Result.Ok)
                {
                    // No data intent means a capture, so the stored capture URI becomes the
                    // result.
                    if (data == null)
                    {
                        if (isNewFileChooser)
                            result = new global::Android.Net.Uri[] { this.mCapturedImageURI };
                        else
                            result = this.mCapturedImageURI;

                        mCapturedImageURI = null;
                    }
                    else
                    {
                        if(isNewFileChooser)
                            result = WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data);
                        else
                            result = data.Data;
                    }
                }

                //Complete it
                mUploadMessage.OnReceiveValue(result);
                mUploadMessage = null;
            }
            else
            {
                //If the requested intent was to open another activity, for example, a calendar app,
                //then we would have gotten a data intent back with a URL to load in our browser.  Instead
                //of just navigating in our webview to an external page outside of TouchApp, lets keep
                //TouchApp in the background so they can come back to it.
                if (resultCode == Result.Ok)
                {
                    var url = data.GetStringExtra("url");
                    if (!string.IsNullOrEmpty(url))
                        LoadUrl(url);
                }
            }
        }

        /// <summary>
        /// Results for the SMS request code are accepted without action.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == PERMISSION_REQUESTCODE_SMS)
                return;

            TraceLog.Info(TAG, "Ignoring Unknown Permission Request Code:{0}", requestCode);
        }

        /// <summary>
        /// When the app is flagged disabled, it opens the disabled screen without user-action
        /// callbacks and finishes this activity. Callers return on true, so no further work touches
        /// the finishing activity.
        /// </summary>
        bool HandleDisabled()
		{
			if(AppCore.IsDisabled)
			{
				Intent i = new Intent (this, typeof(DisabledAppActivity));
				i.AddFlags (ActivityFlags.NoUserAction);

				StartActivity (i);
				Finish ();

				return true;
			}

			return false;
		}

		//MAIN WEBPAGE METHODS

        private void LoadFooter()
        {
            // A tenant footer URL overrides the app-info one only for a real tenant, meaning a
            // non-zero id and a non-null URL.
            String sFooterUrl = AppCore.CurrentAppInfo.FooterBaseUri;
            if (AppCore.IsMulti)
            {
                Tenant tenant = AppCore.TenantDB.CurrentTenant;
                if (tenant != null && tenant.Id != 0 && tenant.FooterUrl != null)
                    sFooterUrl = tenant.FooterUrl;
            }

            TraceLog.Debug(TAG, "Loading Footer {0}", sFooterUrl);

            // The footer stays hidden until OnFooterPageLoaded shows it, and a blank URL leaves it
            // hidden without a load.
            footerView.Visibility = ViewStates.Gone;

            if (string.IsNullOrEmpty(sFooterUrl))
            {
                footerView.Visibility = ViewStates.Gone;
                return;
            }

            // Reset so LoadPushLog skips the badge script until this footer page finishes.
            footerWebViewClient.IsLoaded = false;
            footerView.LoadUrl(sFooterUrl);
        }

        public void OnFooterError(object sender, WebViewErrorEventArgs args)
        {
            TraceLog.Warn(TAG, "Error loading footer, hiding");
            footerView.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Shows the footer unless FooterType is "0" and starts the push-log refresh. While online
        /// it runs any cache updates the footer load requested, then awaits the push task, so the
        /// two run together.
        /// </summary>
        public async void OnFooterPageLoaded(object sender, WebViewLoadedEventArgs args)
        {
            TraceLog.Debug(TAG, "Footer loaded");

            if (AppCore.CurrentAppInfo.FooterType != "0")
                footerView.Visibility = ViewStates.Visible;

            //Set the NEW PUSH number.
            var pushTask = LoadPushLog();

            if (mIsOnline && args.CacheRequest != null && args.CacheRequest.Count != 0)
                await UpdateCache(args.CacheRequest);

            //ensure push log is finished
            await pushTask;
        }

        /// <summary>
        /// Refreshes push log data when online, logging and swallowing any failure so the stored
        /// count is still shown. It stops if the activity is finishing or the footer has not
        /// loaded, because the footer page's showCounter call would have no target.
        /// </summary>
        public async Task LoadPushLog()
        {
            //Refresh our push data from REST
            var db = AppCore.PushLogDB;

			if (mIsOnline)
			{
				try
				{
					await db.RefreshDataAsync(30);
				}
				catch (AggregateException e)
				{
					var ex = e.GetBaseException ();
					TraceLog.Error (TAG, "Exception Getting PushLog data: {0} {1}", ex.GetType().Name, ex.Message);
				}
				catch(WebException e)
				{
					TraceLog.Warn (TAG, "{0} while refreshing push log data - {1}", e.GetType().Name, e.Message);
				}
				catch (Exception e)
				{
					TraceLog.Error (TAG, "Exception Getting PushLog data: {0} {1}", e.GetType().Name, e.Message);
				}
			}

            if (IsFinishing)
                return;

            //Set the NEW PUSH number
            if (!footerWebViewClient.IsLoaded)
                return;

            var count = db.GetNewLogCount();
            
            // Before KitKat scripts run through a javascript: URL, later through
            // EvaluateJavascript; for example, a count of 3 runs showCounter('3').
            if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
                footerView.LoadUrl($"javascript:showCounter('{count}')");
            else
                footerView.EvaluateJavascript($"showCounter('{count}')", null);
        }

		/// <summary>
		/// Tracks pull-down state for the main WebView before passing every event to the gesture
		/// detector. Returning true means the detector or the activity's own touch handling
		/// consumed the event, and the WebView then does not handle it.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e)
		{
			switch(e.Action)
			{
				case MotionEventActions.Up:
					refreshPullDown.Alpha = 0;
					if(pleaseRefresh == true)
					{
						pleaseRefresh = false;
					}

					QueueHideSettings();

					htmlScrollOffset = null;
					break;

				case MotionEventActions.Move:

					var pos = e.GetY();

					if (htmlScrollOffset == null) 
					{
						// Example on a 2000 px screen: a move at Y 300 with the page at its top
						// starts a pull, while Y 500 does not.
						if (htmlView.ScrollY == 0 && pos < _pullDownTouchArea)
						{
							htmlScrollOffset = pos;
						}
					}

					break;

			}
			return _gestureDetector.OnTouchEvent(e) || base.OnTouchEvent(e);
		}

		/// <summary>
		/// A downward fling faster than _minFlingPixels that starts above _pullHeaderLimit shows
		/// the settings bar and schedules a hide. It first slides the page down when the bar was
		/// hidden and the header is not persistent. An upward fling at the same speed slides the
		/// page back, hides the bar unless the header is persistent, and cancels the pending hide.
		/// </summary>
		private void OnFlingGesture(object sender, GestureDetector.FlingEventArgs e)
		{
			//Pull Down
			if (e.VelocityY > _minFlingPixels && e.E1.RawY < _pullHeaderLimit)
			{
				if (settingsLayout.Visibility != ViewStates.Visible && !AppCore.CurrentAppInfo.PersistentHeader)
					SlideHtmlView(true);

				settingsLayout.Visibility = ViewStates.Visible;
				QueueHideSettings();
			}
			//Pull Up
			else if (e.VelocityY < -_minFlingPixels)
			{
				if (htmlView.TranslationY > 0 && !AppCore.CurrentAppInfo.PersistentHeader)
					SlideHtmlView(false);

				if (AppCore.CurrentAppInfo.PersistentHeader == false)
				{
					settingsLayout.Visibility = ViewStates.Gone;
					
				}
				else
				{
					settingsLayout.Visibility = ViewStates.Visible;
				}

				CancelHideSettings();
			}
		}

		private void OnScrollGesture(object sender, GestureDetector.ScrollEventArgs e)
		{
			
		}

		/// <summary>
		/// Cancelling before Dispose makes the pending delay end as canceled, so its
		/// OnlyOnRanToCompletion continuation never runs.
		/// </summary>
		private void CancelHideSettings()
		{
			lock(_lock)
			{
				if (_cancelHideSettings != null)
				{
					_cancelHideSettings.Cancel();
					_cancelHideSettings.Dispose();
					_cancelHideSettings = null;
				}
			}
		}
		
		/// <summary>
		/// Restarts the hide timer: any earlier hide is cancelled under the lock, which Monitor
		/// lets this thread re-enter inside CancelHideSettings, and a fresh token guards the new
		/// delay. The delay is 3000 ms, or 4000 ms while the search field is expanded.
		/// </summary>
		private void QueueHideSettings()
		{
			CancellationToken token;
			lock (_lock)
			{
				if (settingsLayout == null)
				{
					return;
				}

				CancelHideSettings();
				_cancelHideSettings = new CancellationTokenSource();
				token = _cancelHideSettings.Token;
			}
			int delayHideTime = SETTINGS_HIDE_DELAY_MS;
			// Extend the search bar if it is open
			if (searchView != null && menuSearchWidget.IsActionViewExpanded)
			{
				delayHideTime = SETTINGS_HIDE_DELAY_WITH_SEARCHBAR_OPEN;
			}
			// The view work is posted with RunOnUiThread, because this continuation is not
			// guaranteed to run on the UI thread.
			Task.Delay(delayHideTime, token).ContinueWith(t =>
			{
				if (settingsLayout == null)
				{
					return;
				}

				RunOnUiThread(() =>
				{
					if (settingsLayout == null)
					{
						return;
					}

					//Make sure the error fragment is not being shown
					if (errorFrag != null)
					{
						if (errorFrag.IsVisible)
						{		
							return;
						}

					}

					if (AppCore.CurrentAppInfo.PersistentHeader == false)
					{
						// Extend the search bar if it is open
						if (menuSearchWidget != null && menuSearchWidget.IsActionViewExpanded)
						{
							QueueHideSettings();
						}
						else
						{
							settingsLayout.Visibility = ViewStates.Gone;
						}
						if (htmlView.TranslationY > 0)
						{
							SlideHtmlView(false);
						}
					}
				});
			}, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Current);
		}

		/// <summary>
		/// Animators are built once using the settings bar height at that moment, so later
		/// bar-height changes do not alter the slide distance. True slides the page down by the bar
		/// height over 400 ms, and false slides it back to 0.
		/// </summary>
		private void SlideHtmlView(bool GoToVisible)
		{
			if (htmlViewAnimator == null || htmlViewAnimatorReverse == null)
			{
				int moveTo = settingsLayout.Height;
				htmlViewAnimator = ObjectAnimator.OfFloat(htmlView, "translationY", 0, moveTo);
				htmlViewAnimatorReverse = ObjectAnimator.OfFloat(htmlView, "translationY", moveTo, 0);
				htmlViewAnimator.SetDuration(400);
				htmlViewAnimatorReverse.SetDuration(400);
			}
			if (GoToVisible == true)
				htmlViewAnimator.Start();
			else
				htmlViewAnimatorReverse.Start();
		}

		private void RefreshIconPress(object sender, EventArgs e)
		{
			ReloadPage ();
		}

		/// <summary>
		/// HardRefresh is a flag the intercepting client reads during this reload; PageLoaded and
		/// PageError set it back to false. The footer is reloaded as well.
		/// </summary>
		public void ReloadPage()
		{
			webViewClient.HardRefresh = true;
			htmlView.Reload();
			hadLoadError = false;
			LoadFooter ();
		}

		public void GoBack()
		{
			// Every navigation helper clears hadLoadError first, so a later successful PageLoaded
			// can remove the error fragment.
			hadLoadError = false;
			htmlView.GoBack();
		}

		public void LoadUrl(string url)
		{
			hadLoadError = false;
			htmlView.LoadUrl (url);
		}

		public void LoadHomePage()
		{
			// Same home-URL rule as SetupWebview: a tenant URL wins only when it is not blank.
			var homeUrl = AppCore.CurrentAppInfo.WebUrl;
			if (AppCore.IsMulti)
			{
				Tenant tenant = AppCore.TenantDB.CurrentTenant;
				if (tenant != null && !string.IsNullOrWhiteSpace(tenant.Url))
					homeUrl = tenant.Url;
			}
			LoadUrl(homeUrl);
		}

		/// <summary>
		/// Returns true only when a non-blank url extra is loaded in the WebView. With exturl set,
		/// the URL goes to another app and false is returned, so OnCreate still loads the home
		/// page. Example: extras with a url and exturl false load that url and return true, while
		/// an intent without extras returns false.
		/// </summary>
		bool HandlePushIntent(Intent intent)
		{
			if (intent == null)
				return false;

			var extras = intent.Extras;
			if (extras == null || extras.IsEmpty)
				return false;

			var url = extras.GetString("url", null);
			if (string.IsNullOrWhiteSpace (url))
				return false;

			if (extras.GetBoolean ("exturl", false))
			{
				try
				{
					//Open with device app
					Intent i = new Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(url));
					StartActivity(i);
				}
				catch(global::Android.Content.ActivityNotFoundException)
				{
					TraceLog.Warn (TAG, "Unable to open push url: {0} in a another app", url);
				}

				return false;
			}

			LoadUrl(url);
			return true;
		}


		//WEBVIEW RELATED METHODS

		protected void SetupWebview()
		{
			// Configures the main WebView's JavaScript, zoom, storage and geolocation from app
			// info, creates the chrome, intercepting and footer clients, and subscribes to their
			// events. It also sets sHomeUrl and forces landscape or portrait only for those exact
			// orientation values. The client fields are null until this runs, and OnStop,
			// OnBackPressed and the page handlers dereference them.
			AppInfo info = AppCore.CurrentAppInfo;

			TraceLog.Verbose(TAG, "starting to setup webview with url " + info.WebUrl);

			htmlView.SetDownloadListener(this);
			htmlView.Settings.JavaScriptEnabled = true;
			htmlView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
			htmlView.Settings.SetSupportZoom(info.EnableZoom);
			htmlView.Settings.BuiltInZoomControls = info.EnableZoom;
			htmlView.Settings.DisplayZoomControls = info.EnableZoomUI;
			htmlView.Settings.LoadWithOverviewMode = true;
			htmlView.Settings.UseWideViewPort = true;
			htmlView.Settings.SetSupportMultipleWindows(true);

			if (!string.IsNullOrWhiteSpace(info.UserAgent))
				htmlView.Settings.UserAgentString = info.UserAgent;

			htmlView.Settings.DomStorageEnabled = true;
			htmlView.Settings.SetAppCacheEnabled(true); //needed for application manifests
			htmlView.Settings.SetAppCachePath(GetDir("js_appcache", FileCreationMode.Private).AbsolutePath); //ditto
			htmlView.Settings.DatabaseEnabled = true;
			// Before KitKat the database path must be set explicitly; later WebView versions
			// manage it themselves.
			if (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
				htmlView.Settings.DatabasePath = GetDir ("webdb", FileCreationMode.Private).AbsolutePath;

			// The chrome client places fullscreen custom views, such as video, into this frame.
			FrameLayout videoLayout = FindViewById<FrameLayout>(Resource.Id.frameMain);
			chromeClient = new DelegatingWebChromeClient(videoLayout);
			chromeClient.CustomViewShown += CustomViewShown;
			chromeClient.CustomViewHidden += CustomViewHidden;
			chromeClient.OnCreateWindowCallback = CreateNewWindow;
			chromeClient.OpenFileChooserCallBack = OpenFileChooser;
			chromeClient.OnFileChooserCallBack = ShowFileChooser;
			chromeClient.ProgressChanged += ProgressChanged;

			htmlView.Settings.SetGeolocationEnabled (true);
			htmlView.Settings.SetGeolocationDatabasePath (GetDir ("geolocation", FileCreationMode.Private).AbsolutePath);
			chromeClient.GeolocationPermissionsShowPrompt = ShowGeolocationPrompt;
			chromeClient.GeolocationPermissionsHidePrompt = HideGeolocationPrompt;

			htmlView.SetWebChromeClient(chromeClient);

            // Created with the startup online state; the connectivity receiver updates it later.
            webViewClient = new InterceptingWebClient(mIsOnline);

            sHomeUrl = info.WebUrl;
			if (AppCore.IsMulti)
			{
				Tenant tenant = AppCore.TenantDB.CurrentTenant;
				if (tenant != null && !string.IsNullOrWhiteSpace(tenant.Url))
					sHomeUrl = tenant.Url;
			}

			switch (info.Orientation)
			{
			case "landscape":
				RequestedOrientation = ScreenOrientation.Landscape;
				break;
			case "portrait":
				RequestedOrientation = ScreenOrientation.Portrait;
				break;
			}

			webViewClient.PageStarted += PageStarted;
			webViewClient.PageFinished += PageLoaded;
			webViewClient.ReceivedError += PageError;
			webViewClient.ConnectionNeeded += PageNeedsConnection;
			webViewClient.PageSSLError += PageSSLError;
			htmlView.SetWebViewClient (webViewClient);

			footerView.Settings.JavaScriptEnabled = true;

			// The footer client reports load completion through IsLoaded, which LoadPushLog checks
			// before injecting the badge count.
			footerWebViewClient = new FooterWebViewClient (this);
			footerWebViewClient.IsConnected = mIsOnline;
			footerWebViewClient.PageFinished += OnFooterPageLoaded;
			footerWebViewClient.ReceivedError += OnFooterError;

			footerView.SetWebViewClient (footerWebViewClient);
		}

		/// <summary>
		/// The bar hides at 100 percent and PageStarted shows it again at 0.
		/// </summary>
		void ProgressChanged(object sender, WebViewProgressEventArgs e)
		{
			webProgress.Progress = e.NewProgress;
			if (e.NewProgress >= 100)
				webProgress.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Chooses the splash source. A preview app with a local splash file uses that file.
		/// Otherwise the bundled asset is used, unless multi-tenant mode has a stored tenant splash
		/// file on disk. A tenant without a splash URL forces the asset. A tenant whose splash URL
		/// differs from the last one schedules a download, while any stored older file is still
		/// shown this time.
		/// </summary>
		private void loadSplash() {
			TraceLog.Verbose (TAG, "Loading splash");

			string sSplash = AppCore.CurrentAppInfo.SplashImgName;
			ImageView splashImage = FindViewById<ImageView> (Resource.Id.imgSplash);

			//Handle preview local device splash file
            if (AppCore.IsPreviewApp && !string.IsNullOrWhiteSpace (sSplash) && AppCore.FileSys.FileExists (sSplash))
			{
				using (var stream = AppCore.FileSys.OpenRead (sSplash))
				{
					splashImage.SetImageBitmap (BitmapFactory.DecodeStream (stream));
				}
			}
			else
			{
				string sAssetSplash = AppCore.BundleAppInfo.SplashImgName; //could be .jpg, .png, .bmp, .gif

				bool loadAsset = true;
				if(AppCore.IsMulti)
				{
					Tenant tenant = AppCore.TenantDB.CurrentTenant;
					sSplash = PersistentLayer.Instance.GetString ("tenant_splash_Location", null);
					String previousSplashUrl = PersistentLayer.Instance.GetString ("current_splash_url", null);
					if (tenant != null)
					{
						//If the tenant doesn't have a splash, make sure we don't use the previous one
						if (string.IsNullOrWhiteSpace (tenant.SplashUrl))
						{
							sSplash = null;
						}
						//We have a new splash, it needs to be downloaded
						else if(tenant.SplashUrl != previousSplashUrl)
						{
							AppCore.TenantDB.ScheduleDownloadSplash (tenant);
						}
					}

					//We have a mobilized splash file so lets use that instead
					//if we have it.
					if (sSplash != null && AppCore.FileSys.FileExists (sSplash))
					{
						sAssetSplash = sSplash;
						loadAsset = false;
					}
					else
						loadAsset = true;
				}

				if (loadAsset == true)
				{
					using(var stream = Assets.Open(sAssetSplash))
                    {
						splashImage.SetImageBitmap (BitmapFactory.DecodeStream(stream));
					}
				}
				else
				{
                    using(var stream = AppCore.FileSys.OpenRead(sAssetSplash))
                    {
						splashImage.SetImageBitmap (BitmapFactory.DecodeStream(stream));
					}
				}
			}
			splashImage.Invalidate ();
		}

		public void showSplash() {

			// Guard so a second call does not reload the image or queue another timer while the
			// splash is up.
			if(showingSplash == true)
				return;

			showingSplash = true;

			FrameLayout splashLayout = FindViewById<FrameLayout> (Resource.Id.splashLayout);

			loadSplash();

			splashLayout.Visibility = ViewStates.Visible;
			queHideSplash();
		}

		/// <summary>
		/// Async void: after five seconds it calls hideSplash, whose guards make the call do
		/// nothing when the splash is already hidden or the activity is finishing.
		/// </summary>
		async void queHideSplash()
		{
			await Task.Delay (5000);
			hideSplash();
		}
		public void hideSplash() {

			if (IsFinishing)
				return;
			
			if(showingSplash == false)
				return;

			// showingSplash makes hiding idempotent, and clearing the drawable releases the bitmap
			// before the content is shown.
			showingSplash = false;

			LinearLayout contentLayout = FindViewById<LinearLayout> (Resource.Id.linearLayoutMain);
			FrameLayout splashLayout = FindViewById<FrameLayout> (Resource.Id.splashLayout);

			ImageView splashImage = FindViewById<ImageView> (Resource.Id.imgSplash);
			splashImage.SetImageDrawable (null);

			contentLayout.Visibility = ViewStates.Visible;
			splashLayout.Visibility = ViewStates.Gone;

			if (loadingSpinner != null)
				loadingSpinner.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Both overloads return silently once OnDestroy has cleared htmlStatus.
		/// </summary>
		public void showStatusbar(int resId)
		{
			if (htmlStatus == null)
				return;
			htmlStatus.SetText (resId);
			htmlStatus.Visibility = ViewStates.Visible;
		}

		public void showStatusbar(String sStatus)
		{
			if (htmlStatus == null)
				return;
			htmlStatus.Text = sStatus;
			htmlStatus.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Posts to the UI thread so callers on other threads can use it. The null check is
		/// repeated because OnDestroy can clear htmlStatus before the posted action runs.
		/// </summary>
		public void hideStatusbar()
		{
			if (htmlStatus == null)
				return;
			RunOnUiThread (() => {
				if(htmlStatus != null)
					htmlStatus.Visibility = ViewStates.Gone;
			});
		}

		/// <summary>
		/// CommitAllowingStateLoss lets the error fragment be added even after state is saved, for
		/// example when an error arrives in the background.
		/// </summary>
		public void AddErrorFragment(global::Android.App.Fragment frag)
		{
			FragmentManager.BeginTransaction().Add(Resource.Id.errorFragContainer, frag)
				.SetTransition(FragmentTransit.None).CommitAllowingStateLoss();
		}


		public void AddFragment(global::Android.App.Fragment frag, int container = Resource.Id.fragContainer)
		{
			FragmentManager.BeginTransaction()
				.Add(container, frag)
				.SetTransition(FragmentTransit.FragmentOpen)
				.CommitAllowingStateLoss();
		}

		/// <summary>
		/// Clears whichever tracked field refers to frag, and for the error fragment shows again
		/// the WebView that PageError hid. It then restarts the settings-hide timer and removes the
		/// fragment.
		/// </summary>
		public void RemoveFragment(global::Android.App.Fragment frag)
		{
			if (frag == geoFrag)
				geoFrag = null;

			if(frag == errorFrag)
			{
                htmlView.Visibility = ViewStates.Visible;
                errorFrag = null;
            }

            QueueHideSettings();

            FragmentManager.BeginTransaction().Remove(frag).SetTransition(FragmentTransit.FragmentClose).Commit();
		}

		/// <summary>
		/// A fullscreen custom view replaces the whole main layout, and CustomViewHidden restores
		/// it.
		/// </summary>
		protected void CustomViewShown(Object client, ViewEventArgs e)
		{
			hideSplash();
			LinearLayout main = FindViewById<LinearLayout>(Resource.Id.linearLayoutMain);
			main.Visibility = ViewStates.Gone;
		}
		protected void CustomViewHidden(Object client, EventArgs e)
		{
			LinearLayout main = FindViewById<LinearLayout>(Resource.Id.linearLayoutMain);
			main.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Older file-chooser path: it stores the callback and opens a chooser for openable content
		/// filtered by acceptType, or any type when that is blank. The result comes back to
		/// OnActivityResult with code 4. If no activity can start, the callback is dropped.
		/// </summary>
		protected void OpenFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
		{
			mUploadMessage = uploadMsg;
			Intent contentSelectionIntent = new Intent(Intent.ActionGetContent);
			contentSelectionIntent.AddCategory(Intent.CategoryOpenable);

			if (string.IsNullOrEmpty(acceptType?.ToString()))
				contentSelectionIntent.SetType("*/*");
			else
				contentSelectionIntent.SetType(acceptType.ToString());

			Intent chooserIntent = Intent.CreateChooser(contentSelectionIntent, "File Chooser");
			try
			{
				this.StartActivityForResult(chooserIntent, FILECHOOSER_RESULTCODE_API_16);
			}
			catch (ActivityNotFoundException)
			{
				mUploadMessage = null;
				Toast.MakeText(this, "Cannot Open File Chooser", ToastLength.Long).Show();
			}
			catch (Exception)
			{
				mUploadMessage = null;
			}
		}

		/// <summary>
		/// Newer file-chooser path using the WebView's own intent. Returning false when no chooser
		/// can start tells the WebView the request was not handled.
		/// </summary>
		protected bool ShowFileChooser(WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
		{
			mUploadMessage = filePathCallback;

			Intent intent = fileChooserParams.CreateIntent();
			Intent chooserIntent = Intent.CreateChooser(intent, "File Chooser");
			try
			{
				this.StartActivityForResult(chooserIntent, FILECHOOSER_RESULTCODE_API_21);
			}
			catch (ActivityNotFoundException)
			{
				mUploadMessage = null;
				Toast.MakeText(this, "Cannot open file chooser", ToastLength.Long).Show();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Answers a page's request for a new window by handing back a fresh, unattached WebView
		/// through the transport message. Returning false refuses the request when the activity is
		/// finishing or the message carries no transport.
		/// </summary>
		protected bool CreateNewWindow(WebView wv, bool isDialog, bool isUserGesture, global::Android.OS.Message resultMsg)
		{
			if (this.IsFinishing)
				return false;

			WebView.WebViewTransport transport = resultMsg.Obj as WebView.WebViewTransport;
			if (transport == null)
				return false;

			transport.WebView = new WebView (this);
			resultMsg.SendToTarget ();
			return true;
		}

		protected void ShowGeolocationPrompt (DelegatingWebChromeClient client, string origin, GeolocationPermissions.ICallback callback)
		{
			// Only one geolocation prompt at a time; a request that arrives while geoFrag exists
			// is logged and not shown.
			if (geoFrag != null)
			{
				TraceLog.Error (TAG, "Geolocation prompt called but fragment still exists... ignoring");
				return;
			}

			geoFrag = GeoLocPromptFragment.NewInstance (origin, callback);
			AddFragment(geoFrag);
		}

		protected void HideGeolocationPrompt (DelegatingWebChromeClient client)
		{
			if (geoFrag == null)
			{
				TraceLog.Warn (TAG, "Hide geolocation prompt called but no fragment exists, ignoring");
				return;
			}

			RemoveFragment(geoFrag);

		}

		/// <summary>
		/// Hides the splash and spinner and records the title and URL for favorites. It then either
		/// completes a deferred favorite save or refreshes the star. The error fragment is removed
		/// only when no load error has occurred since the last navigation, because PageFinished can
		/// also follow a failed load. Finally it clears HardRefresh, hides the status bar when
		/// online and runs cache updates when caching is enabled.
		/// </summary>
		protected async void PageLoaded(Object client, WebViewLoadedEventArgs args)
		{
			TraceLog.Verbose(TAG, $"PageLoaded: {args.Url} error:{hadLoadError}");

			AppCore.Analytics.SendEvent("Main", "Page Load", System.Uri.EscapeUriString(args.Url));

			hideSplash();
			loadingSpinner.Visibility = ViewStates.Gone;

			_pageTitle = args.WebView.Title;
			_pageURL = args.Url;

			if (_saveWithWebviewTitle)
			{
				// SaveWithTitle clears the deferred flag itself.
				if (string.IsNullOrEmpty(_pageTitle))
					//empty title
					SaveWithTitle(); //Asynchronously get title then save favority and icon.
				else
				{
					_saveWithWebviewTitle = false;	//reset

					SaveFavorites();//Page Title already available.
				}
			}
			else
				InitializeFavoritesMenu();  //update favorite menu icon

			//remove the error fragment if showing since the page loaded fine now and we
			//didint just have a new load error.
			//The error fragment could have been added after this page was loaded.
			if (errorFrag != null && errorFrag.IsVisible && !hadLoadError)
			{
				RemoveFragment (errorFrag);
			}
			refreshPullDown.Alpha = 0;
			webViewClient.HardRefresh = false;
			if (mIsOnline)
			{
				hideStatusbar ();
			}

			if (mIsOnline && Cache.Instance.Enabled && args.CacheRequest != null && args.CacheRequest.Count != 0)
				await UpdateCache(args.CacheRequest);
		}

		/// <summary>
		/// Clearing title and URL means a favorites press during loading defers its save to
		/// PageLoaded.
		/// </summary>
		protected void PageStarted(Object client, WebViewPageStartedEventArgs args)
		{
			TraceLog.Verbose(TAG, $"PageStarted: {args.Url}");

			webProgress.Visibility = ViewStates.Visible;
			webProgress.Progress = 0;

			_pageTitle = string.Empty;
			_pageURL = string.Empty;
			_saveWithWebviewTitle = false;
		}

		/// <summary>
		/// With no original URL and no back history, the failure is on the first page. In that case
		/// the error fragment is shown, reusing an existing one, and the settings bar is revealed.
		/// Otherwise the page stays unloaded and a dialog offers OK or opening the URL in another
		/// app. The host shows &lt;UNKNOWN&gt; when the URL does not parse.
		/// </summary>
		protected void PageSSLError(Object client, WebViewPageSSLErrorEventArgs args)
		{
			string host = "<UNKNOWN>";
			_saveWithWebviewTitle = false;
			System.Uri uri;
			if (System.Uri.TryCreate(args.SslError.Url, UriKind.Absolute, out uri))
				host = uri.Host;

			//no back history, this is the starting url, show them the error fragment with no ignore option
			//so they can switch urls.
			if (string.IsNullOrEmpty(args.WebView.OriginalUrl) && !args.WebView.CanGoBack())
			{
				TraceLog.Error(TAG, "Starting Url had an SSL Error, displaying fragment");

				var frag = errorFrag;
				if (frag == null)
				{
					frag = ErrorPromptFragment.NewInstance();
					SlideHtmlView(false);
					settingsLayout.Visibility = ViewStates.Visible;
				}

				frag.SetupForSSLError(args);
				if (errorFrag == null)
				{
					errorFrag = frag;
					AddErrorFragment(errorFrag);
				}

				hadLoadError = true;
				hideStatusbar();
			}
			else
			{
				new global::Android.Support.V7.App.AlertDialog.Builder(this)
					.SetTitle("SSL Error")
					.SetMessage(string.Format("Page not displayed, invalid certificate for {0}", host))
					.SetIcon(global::Android.Resource.Drawable.IcDialogAlert)
					.SetPositiveButton(global::Android.Resource.String.Ok, (s, e) => { return; })
					.SetNeutralButton("Open in Browser", (s, e) => {
						try
						{
							Intent i = new Intent (global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(args.SslError.Url));
							StartActivity (i);
						}
						catch(global::Android.Content.ActivityNotFoundException)
						{
							Toast.MakeText (this, "No App found to handle link", ToastLength.Short).Show ();
							TraceLog.Warn (TAG, "No Activity found for {0}", args.SslError.Url);
						}
					})
					.Show();
			}
		}

		/// <summary>
		/// Hides the page and the loading indicators, sets hadLoadError, and shows or updates the
		/// single error fragment. A newly created fragment also slides the page down and shows the
		/// settings bar. The error is reported to analytics.
		/// </summary>
		protected void PageError(Object client, WebViewErrorEventArgs args)
		{
			htmlView.Visibility = ViewStates.Invisible;
			TraceLog.Warn (TAG, $"Page Error: {args.Description} on {args.FailingUrl}");
			_saveWithWebviewTitle = false;
			
			hideSplash();
			loadingSpinner.Visibility = ViewStates.Gone;
			webProgress.Visibility = ViewStates.Gone;
			webViewClient.HardRefresh = false;

			hadLoadError = true;
			hideStatusbar();

			var frag = errorFrag;
			if (frag == null)
			{
				frag = ErrorPromptFragment.NewInstance();
				SlideHtmlView(true);
				settingsLayout.Visibility = ViewStates.Visible;
			}
			frag.SetupForWebViewError(args, mIsOnline);

			if (errorFrag == null)
			{
				errorFrag = frag;
                AddErrorFragment(errorFrag);
			}

			AppCore.Analytics.SendError($"Page Error: {args.Description} on {args.FailingUrl}");

		}

		/// <summary>
		/// Only shows the needs-network bar; ConnectivityChanged hides it once a connection
		/// returns.
		/// </summary>
		protected void PageNeedsConnection(Object client, WebViewUrlEventArgs args)
		{
			TraceLog.Info (TAG, "Page: {0} needs connectivity", args.Url);
			showStatusbar(Resource.String.needNetwork);
		}

		/// <summary>
		/// Hands the download to the system DownloadManager with the page's user agent, or the app
		/// default when blank, and a completion notification. The MIME type is set only when one is
		/// given.
		/// </summary>
		public void OnDownloadStart (string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
		{
			var request = new global::Android.App.DownloadManager.Request (global::Android.Net.Uri.Parse (url));

			if(string.IsNullOrWhiteSpace(userAgent))
				request.AddRequestHeader ("User-Agent", AppCore.DefaultUserAgent);

			else
				request.AddRequestHeader ("User-Agent", userAgent);

			if (!string.IsNullOrWhiteSpace (mimetype))
				request.SetMimeType (mimetype);

			request.AllowScanningByMediaScanner ();
			request.SetNotificationVisibility (global::Android.App.DownloadVisibility.VisibleNotifyCompleted);

			global::Android.App.DownloadManager manager = GetSystemService (Context.DownloadService) as global::Android.App.DownloadManager;
			manager.Enqueue (request);
			Toast.MakeText (this, "Download started", ToastLength.Short).Show ();
		}

		//IConnectivityListener callback
		public void ConnectivityChanged(bool isAvailable)
		{
			// mIsOnline is read by LoadPushLog, PageLoaded and the footer handler; going offline
			// shows no bar here.
			mIsOnline = isAvailable;

			if (htmlView != null)
				htmlView.SetNetworkAvailable (isAvailable);
			
			if (footerView != null)
				footerView.SetNetworkAvailable (isAvailable);

			if (isAvailable)
				hideStatusbar ();
		}

		/// <summary>
		/// Skips when there is no cancellation source (between OnStop and OnStart) or nothing to
		/// update. It runs the updates with cts's token so OnStop can cancel them, and every
		/// exception, cancellation included, is swallowed. A completed run is followed by a
		/// generation-0 collection.
		/// </summary>
		public async Task UpdateCache(ConcurrentBag<BaseCacheRequest> updates)
		{
			try
			{
				if (cts == null || updates == null || updates.IsEmpty)
				{
					return;
				}
				TraceLog.Verbose (TAG, "Adding/Updating {0} cache entries", updates.Count);
				await Cache.Instance.ExecuteUpdates (updates, cts.Token).ConfigureAwait (false);
				GC.Collect(0);
			}
			catch (OperationCanceledException)
			{
			}
			catch(AggregateException)
			{
			}
			catch (Exception)
			{
			}
		}

		private void SetupCancelSource()
		{
			lock (_lock)
			{
				// A cancelled source is replaced, and a live one is kept.
				if (cts != null && cts.IsCancellationRequested)
				{
					//CancellationTokenSources may only be canceled once
					RemoveCancelSource ();
				}

				if (cts == null)
				{
					cts = new CancellationTokenSource ();
				}
			}
		}

		private void RemoveCancelSource()
		{
			lock (_lock)
			{
				if (cts == null)
					return;
				
				cts.Cancel ();
				cts.Dispose ();
				cts = null;
			}
		}

		/// <summary>
		/// Uses the given url or the current page URL. With neither, the star icon stays as it was
		/// and only visibility is applied.
		/// </summary>
		public void InitializeFavoritesMenu(string url = null)
		{
			url = url ?? _pageURL;
			if (!string.IsNullOrEmpty(url))
			{
				if (AppCore.FavoriteDB.IsExists(url))
				{
					menuFavorites.SetIcon(Resource.Drawable.star);
				}
				else
				{
					menuFavorites.SetIcon(Resource.Drawable.star_white);
				}
			}

			if (AppCore.CurrentAppInfo.ShowFavorites == true)
			{
				menuFavorites.SetVisible(true);
			}
			else
			{
				menuFavorites.SetVisible(false);
			}
		}

		private void SaveFavorites()
		{
			// Tenant id is null for single-tenant apps, 0 in multi-tenant mode without a current
			// tenant, and otherwise the tenant's id.
			int? tenantId = null;
			if (AppCore.IsMulti)
			{
				tenantId = 0;

				Tenant tenant = AppCore.TenantDB.CurrentTenant;
				if (tenant != null)
					tenantId = tenant.Id;
			}

			// Analytics, the filled star and the toast happen only when AddFavorite returns true.
			if (AppCore.FavoriteDB.AddFavorite(new Favorite() { Name = _pageTitle, Url = _pageURL, IsSharedApp = false, AppId = AppCore.CurrentAppInfo.AppId, TenantId = tenantId }))
			{
				AppCore.Analytics.SendEvent("Main", "Add Favorite", _pageTitle);
				AppCore.Analytics.SendEvent("Main", "Add Favorite", _pageURL);

				AppCore.Analytics.SendPage (_pageTitle);
				AppCore.Analytics.SendUrl (_pageURL);

				string text = string.Format("{0} added to favorites.", _pageTitle);

				menuFavorites.SetIcon(Resource.Drawable.star);

				Toast toast = Toast.MakeText(this, text, ToastLength.Short);
				toast.SetGravity(GravityFlags.Right | GravityFlags.Top, 0, _toolBar.Height);//Place it under our fav button.
				toast.Show();
			}
		}

		private async void SaveWithTitle()
		{
			// Cleared first so a PageLoaded during the title fetch does not start a second save.
			_saveWithWebviewTitle = false;

			// Retrieve the title of the page
			_pageTitle = await PushImageDownloader.GetPageTitle(_pageURL);

			//We have the title, so now save favorites.
			SaveFavorites();
		}

        /// <summary>
        /// Asks the API whether this app has a search engine and shows or hides the search widget
        /// to match. The submit handler is attached either way, and any failure hides the menu
        /// item. It reads searchView and menuSearchWidget, which OnCreateOptionsMenu sets.
        /// </summary>
        private async void setSearchViewProperties()
        {
            try
            {
                bool isSearchEnabled = await TouchApp.Viewer.API.ANApi.FetchHasSearchEngineAsync(AppCore.CurrentAppInfo.AppId);

                if (isSearchEnabled)
                {
                    searchView.Enabled = true;
                    searchView.Visibility = ViewStates.Visible;
                }
                else
                {
                    searchView.Enabled = false;
                    searchView.Visibility = ViewStates.Gone;
                    menuSearchWidget.SetVisible(false);
                }

                searchView.QueryTextSubmit += SearchView_QueryTextSubmit;
            }
            catch (Exception ex)
            { 
                TraceLog.Unexpected(TAG, ex, "setSearchViewProperties");
                menuSearchWidget?.SetVisible(false);
            }
        }

        private void SearchView_QueryTextSubmit(object sender, global::Android.Support.V7.Widget.SearchView.QueryTextSubmitEventArgs e)
        {
            AppCore.Analytics.SendEvent("Main", "Search App");

            //close keyboard.
            (sender as global::Android.Support.V7.Widget.SearchView).ClearFocus();

            navigateToSearchResultsScreen(e.Query);
        }

        /// <summary>
        /// Empty queries do nothing. Before the results screen opens, a callback is added to
        /// SearchResultActivity's static list that loads the tapped result in this activity's
        /// WebView.
        /// </summary>
        private void navigateToSearchResultsScreen(string query)
        {
            try
            {
                if (string.IsNullOrEmpty(query))
                    return;

                SearchResultActivity.RegisterOnResultClickCallback((link) =>
                {
                    this.LoadUrl(link);
                });

                Intent i = new Intent(this, typeof(SearchResultActivity));
                i.PutExtra("searchTerm", query);
                StartActivity(i);
            }
            catch (Exception ex)
            {
                TraceLog.Unexpected(TAG, ex, "navigateToSearchResultsScreen");
            }
        }
    }
}
