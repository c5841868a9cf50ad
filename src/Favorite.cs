/*
 * One saved page stored as a SQLite row, keyed by an auto-numbered Id, with Url indexed for
 * lookups.
 */
using System;
using SQLite;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class Favorite
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public string Name { get; set; }
		[Indexed]
		public string Url { get; set; }
		public bool IsSharedApp { get; set; }
		public int AppId { get; set; }
		public int? TenantId { get; set; }
	}
}
