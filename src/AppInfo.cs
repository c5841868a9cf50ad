/*
 * Settings record for one app, read and written by XmlSerializer under an AppInfo root element;
 * each public property maps to a child element of the same name, and a missing element leaves the
 * default of 0, false or null.
 */
using System;
using System.Xml.Serialization;

namespace GaldaLin.TouchApp.Viewer.Android
{
	[XmlRoot ("AppInfo")]
	public class AppInfo
	{
		public int AppId { get; set; }
		public string WebUrl { get; set; }
		public string FooterBaseUri { get; set; }
		public string FooterType { get; set; }
		public int AppType { get; set; }
		public string WebVersion { get; set; }
		public string SplashImgName { get; set; }
		public string UserAgent { get; set; }
		public string Orientation { get; set; }
		public bool EnableZoom { get; set; }
		public bool EnableZoomUI { get; set; }
		public bool PersistentHeader { get; set; }
		public bool ShowFavorites { get; set; }
		public bool ShowTourOnStart { get; set; }
		public bool ShowWalkThrough { get; set; }
		public string GATrackingIDAndroid { get; set; }
		public bool EnableGATrackingIDAndroid { get; set; }
		/// <summary>
		/// Becomes ANApi.BaseUrl whenever this object is set as AppCore.CurrentAppInfo.
		/// </summary>
		public string ApiUrl { get; set; }
		public bool IsPreviewApp { get; set; }
		public bool IsMultiTenant { get; set; }
		public bool Disabled { get; set; }
	}
}
