/*
 * Keeps push messages in a SQLite table. RefreshDataAsync fetches the last days of messages from
 * the back end and inserts only ids not yet stored. GetNewLogCount counts new messages within the
 * same window of days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using GaldaLin.TouchApp.Viewer.API;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class PushLogDB
	{
		private const string TAG = "PushLogDB";

		private readonly SQLiteConnection _db;
		private int _days = 30;

		public PushLogDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<PushLog> ();
		}

		// Stores the back end's messages of the last days days; ones not seen before are marked new.
		public async Task RefreshDataAsync (int days)
		{
			_days = days;
			List<PushLog> logs = await ANApi.FetchPushLogAsync (AppCore.CurrentAppInfo.AppId, days);
			int added = 0;
			foreach (PushLog log in logs) {
				int id = log.Id;
				if (_db.Table<PushLog> ().Where (p => p.Id == id).Count () != 0)
					continue;
				// Stored as UTC so that GetNewLogCount, which compares against DateTime.UtcNow,
				// uses the same time base.
				log.SentOn = log.SentOn.ToUniversalTime ();
				log.IsNew = true;
				_db.Insert (log);
				added++;
			}
			TraceLog.Verbose (TAG, "{0} push messages, {1} new", logs.Count, added);
		}

		public int GetNewLogCount ()
		{
			// With the default 30 days and no refresh yet, a message sent 31 days ago is no longer
			// counted.
			DateTime since = DateTime.UtcNow.AddDays (-_days);
			return _db.Table<PushLog> ().Where (p => p.IsNew && p.SentOn >= since).Count ();
		}
	}
}
