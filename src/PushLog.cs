/*
 * SQLite row for one push message, keyed by Id. PushLogDB sets IsNew when it first stores the
 * message.
 */
using System;
using SQLite;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class PushLog
	{
		[PrimaryKey]
		public int Id { get; set; }
		public string Message { get; set; }
		public string Url { get; set; }
		public DateTime SentOn { get; set; }
		public bool IsNew { get; set; }
	}
}
