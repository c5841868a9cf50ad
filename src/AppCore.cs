/*
 * Holds the app's process-wide state as lazily built singletons: the bundled and current AppInfo,
 * analytics, one SQLite connection with the three table wrappers built on it, the files-folder
 * helper and the web view's default user agent. Every getter takes _lock and calls CurrentContext
 * first, so a changed Application.Context wipes what was built for the old one before anything is
 * returned. Setting CurrentAppInfo also points ANApi at that info's back end and gives analytics
 * its app id. FavoriteDB, TenantDB and PushLogDB all share the connection opened by Database().
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Android.App;
using Android.Content;
using Android.Webkit;
using SQLite;
using GaldaLin.TouchApp.Viewer.API;

namespace GaldaLin.TouchApp.Viewer.Android
{
	// The app's shared state, made on first use from Application.Context. A new application
	// context (the app started again) or Reset() drops it all.
	public static class AppCore
	{
		private const string TAG = "AppCore";
		public const string APPINFO_FILE = "appinfo.xml";
		private const string DB_FILE = "touchapp.db3";

		private static readonly object _lock = new object ();
		private static Context _context;
		private static bool _bundleLoaded, _currentLoaded;
		private static AppInfo _bundleAppInfo, _currentAppInfo;
		private static IAnalytics _analytics;
		private static SQLiteConnection _db;
		private static FavoriteDB _favoriteDB;
		private static TenantDB _tenantDB;
		private static PushLogDB _pushLogDB;
		private static FileSys _fileSys;
		private static string _defaultUserAgent;

		public static AppInfo BundleAppInfo {
			get {
				lock (_lock) {
					Context context = CurrentContext ();
					// The flag is set before reading, so a missing or broken asset is tried once
					// only and BundleAppInfo stays null until the next reset.
					if (!_bundleLoaded) {
						_bundleLoaded = true;
						try {
							using (var stream = context.Assets.Open (APPINFO_FILE)) {
								_bundleAppInfo = ReadAppInfo (stream);
							}
						} catch (Exception e) {
							TraceLog.Unexpected (TAG, e, "reading Assets/" + APPINFO_FILE);
						}
					}
					return _bundleAppInfo;
				}
			}
		}

		// The saved copy in the files folder when there is one, else the bundle's.
		public static AppInfo CurrentAppInfo {
			get {
				lock (_lock) {
					// Called only for its side effect: a changed context resets the cached values
					// before the flag below is checked.
					CurrentContext ();
					if (_currentLoaded)
						return _currentAppInfo;
					_currentLoaded = true;
				}
				// Only the first caller after a reset gets here; a saved file that fails to parse
				// is logged and the bundled copy is used instead.
				AppInfo info = null;
				if (FileSys.FileExists (APPINFO_FILE)) {
					try {
						using (var stream = FileSys.OpenRead (APPINFO_FILE)) {
							info = ReadAppInfo (stream);
						}
					} catch (Exception e) {
						TraceLog.Unexpected (TAG, e, "reading saved " + APPINFO_FILE);
					}
				}
				// Goes through the setter, so the chosen info also sets ANApi.BaseUrl and the
				// analytics app id.
				CurrentAppInfo = info ?? BundleAppInfo;
				return _currentAppInfo;
			}
			set {
				lock (_lock) {
					CurrentContext ();
					_currentAppInfo = value;
					_currentLoaded = true;
				}
				// A null value clears the cached info but leaves ANApi.BaseUrl and the analytics
				// id as they were.
				if (value == null)
					return;
				ANApi.BaseUrl = value.ApiUrl;
				Analytics.SetAppId (value.AppId.ToString ());
			}
		}

		public static bool IsPreviewApp {
			// Read from the bundled copy, so a saved or fetched AppInfo can't change it; IsMulti
			// and IsDisabled below read the current copy instead.
			get { return BundleAppInfo != null && BundleAppInfo.IsPreviewApp; }
		}

		public static bool IsMulti {
			get { return CurrentAppInfo != null && CurrentAppInfo.IsMultiTenant; }
		}

		public static bool IsDisabled {
			get { return CurrentAppInfo != null && CurrentAppInfo.Disabled; }
		}

		public static IAnalytics Analytics {
			get {
				lock (_lock) {
					CurrentContext ();
					return _analytics ?? (_analytics = new DroidAnalytics ());
				}
			}
		}

		public static FavoriteDB FavoriteDB {
			get {
				lock (_lock) {
					CurrentContext ();
					return _favoriteDB ?? (_favoriteDB = new FavoriteDB (Database ()));
				}
			}
		}

		public static TenantDB TenantDB {
			get {
				lock (_lock) {
					CurrentContext ();
					return _tenantDB ?? (_tenantDB = new TenantDB (Database ()));
				}
			}
		}

		public static PushLogDB PushLogDB {
			get {
				lock (_lock) {
					CurrentContext ();
					return _pushLogDB ?? (_pushLogDB = new PushLogDB (Database ()));
				}
			}
		}

		public static FileSys FileSys {
			get {
				lock (_lock) {
					Context context = CurrentContext ();
					return _fileSys ?? (_fileSys = new FileSys (context));
				}
			}
		}

		public static string DefaultUserAgent {
			get {
				lock (_lock) {
					Context context = CurrentContext ();
					return _defaultUserAgent ?? (_defaultUserAgent = WebSettings.GetDefaultUserAgent (context));
				}
			}
		}

		// Drops everything made so far; the next use makes it again from Application.Context.
		public static void Reset ()
		{
			lock (_lock) {
				// Closing the connection leaves any FavoriteDB, TenantDB or PushLogDB handed out
				// earlier on a closed connection; reading the properties again builds new ones on
				// a fresh connection.
				if (_db != null) {
					_db.Close ();
					_db = null;
				}
				_context = null;
				_bundleLoaded = _currentLoaded = false;
				_bundleAppInfo = _currentAppInfo = null;
				_analytics = null;
				_favoriteDB = null;
				_tenantDB = null;
				_pushLogDB = null;
				_fileSys = null;
				_defaultUserAgent = null;
			}
		}

		/// <summary>
		/// Runs with _lock held; the Reset it may call takes the same lock again, which Monitor
		/// allows on the same thread.
		/// </summary>
		private static Context CurrentContext ()
		{
			Context context = Application.Context;
			// Reference comparison; the very first call, with _context still null, also runs
			// Reset, which changes nothing on empty state.
			if (_context != context) {
				Reset ();
				_context = context;
			}
			return context;
		}

		private static SQLiteConnection Database ()
		{
			// DB_FILE has no subfolder, so the directory made below is the files folder itself,
			// and CreateDirectory does nothing when it already exists.
			string path = FileSys.GetPath (DB_FILE);
			if (_db == null) {
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				_db = new SQLiteConnection (path);
				TraceLog.Verbose (TAG, "Opened database {0}", path);
			}
			return _db;
		}

		/// <summary>
		/// A new serializer per call; malformed XML throws InvalidOperationException, which both
		/// AppInfo getters catch and log.
		/// </summary>
		private static AppInfo ReadAppInfo (Stream stream)
		{
			return (AppInfo)new XmlSerializer (typeof(AppInfo)).Deserialize (stream);
		}
	}
}
