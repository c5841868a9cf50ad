/*
 * Shows search results for a query in a WebView and hands the first link the user taps to the
 * registered callbacks. OnCreate reads the searchTerm extra and awaits the results URL from the
 * API. SearchWebClient intercepts each navigation, passes the URL to every callback in the static
 * list, then closes the activity. The list is static, so registrations persist across instances.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;

using Android.Support.V7.Widget;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Android.Content;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Android
{
    [Activity(Label = "SearchResultActivity",Icon="@drawable/icon", HardwareAccelerated = true, ConfigurationChanges = ConfigChanges.Orientation |
                ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize)]
    public class SearchResultActivity : AppCompatActivity
    {
        private global::Android.Support.V7.Widget.SearchView searchView = null;
        private WebView htmlView = null;
        private ProgressBar htmlLoading;
        private LinearLayout contentLayout = null;
        /// <summary>
        /// Shared by all instances; callers add entries and nothing here removes them.
        /// </summary>
        private static List<Action<string>> _resultClickCallbackList = new List<Action<string>>{};
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.SearchResultPageLayout);
            
            var searchQuery = this.Intent.GetStringExtra("searchTerm");

            await getSearchResults(searchQuery);
        }
       
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            base.OnCreateOptionsMenu(menu);
            
            // Returning false keeps this screen from showing an options menu.
            return false;
        }

        private async Task getSearchResults(string query)
        {
            try
            {
                
                var webUrl = await TouchApp.Viewer.API.ANApi.FetchSearchUrlAsync(AppCore.CurrentAppInfo.AppId, query);

                TraceLog.Verbose("SearchActivity", "starting to setup webview with url " + webUrl);

                htmlView = FindViewById<WebView>(Resource.Id.webView);
                htmlView.SetWebViewClient(new SearchWebClient(this));
                htmlView.LoadUrl(webUrl);
                htmlView.Settings.JavaScriptEnabled = true;
                htmlView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                htmlView.Settings.SetSupportZoom(false);
                htmlView.Settings.BuiltInZoomControls = false;
                htmlView.Settings.DomStorageEnabled = true;
                htmlView.Settings.LoadWithOverviewMode = true;
                htmlView.Settings.UseWideViewPort = true;

            }

            catch (Exception ex)
            { 
                // Any API or setup failure is logged and reported with a toast, and the screen
                // stays open.
                TraceLog.Unexpected("SearchActivity", ex, "getSearchResults");
                Toast.MakeText(this, "Unable to get search results.", ToastLength.Short).Show();
            }
        }

        public static void RegisterOnResultClickCallback(System.Action<string> callback)
        {
            _resultClickCallbackList.Add(callback);
        }

        public static void ExecuteOnResultClickCallbacks(string link)
        {
            foreach(var callback in _resultClickCallbackList)
                callback(link);
        }
    }

    public class SearchWebClient : DelegatingWebViewClient
    {
        private SearchResultActivity _activity = null;
        public SearchWebClient(SearchResultActivity activity)
        {
            _activity = activity;
        }

        /// <summary>
        /// Any link the page tries to open counts as the chosen result: the callbacks receive it,
        /// the activity finishes, and true stops the WebView from loading it. If a callback throws,
        /// false lets the WebView load the URL itself.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            try
            {
                SearchResultActivity.ExecuteOnResultClickCallbacks(url);
                _activity.Finish();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }
    }

    
}
