using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using GaldaLin.TouchApp.Viewer.API;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public static class AppInfoCache
	{
		private const string TAG = "AppInfoCache";

		// The fetch under way: callers that ask meanwhile share it, and get its answer in the order they asked.
		private static Task<AppInfo> _pending;

		// The back end's current AppInfo for this app; null when it can't be had.
		public static Task<AppInfo> GetAppInfoAsync ()
		{
			if (_pending == null || _pending.IsCompleted)
				_pending = FetchAppInfoAsync ();
			return _pending;
		}

		private static async Task<AppInfo> FetchAppInfoAsync ()
		{
			AppInfo current = AppCore.CurrentAppInfo;
			if (current == null) {
				TraceLog.Warn (TAG, "No app info to update");
				return null;
			}
			try {
				return await ANApi.FetchAppInfoAsync (current.AppId);
			} catch (Exception e) {
				TraceLog.Warn (TAG, "{0} while fetching app info - {1}", e.GetType ().Name, e.Message);
				return null;
			}
		}

		public static async Task UpdateAppInfo (bool save)
		{
			AppInfo info = await GetAppInfoAsync ();
			if (info == null)
				return;
			AppCore.CurrentAppInfo = info;
			TraceLog.Verbose (TAG, "App info updated to web version {0}", info.WebVersion);
			if (!save)
				return;
			try {
				using (var stream = AppCore.FileSys.OpenWrite (AppCore.APPINFO_FILE)) {
					new XmlSerializer (typeof(AppInfo)).Serialize (stream, info);
				}
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, nameof (UpdateAppInfo));
			}
		}
	}
}
