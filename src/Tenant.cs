/*
 * SQLite row for one tenant, keyed by Id. TenantDB replaces the whole table on each successful
 * refresh.
 */
using System;
using SQLite;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class Tenant
	{
		[PrimaryKey]
		public int Id { get; set; }
		public string Name { get; set; }
		public string Url { get; set; }
		public string FooterUrl { get; set; }
		public string SplashUrl { get; set; }
	}
}
