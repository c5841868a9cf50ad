/*
 * Wraps GET calls to the back end: each Fetch method builds a path under apps/{appId}, hands it to
 * GetStringAsync, which joins it to BaseUrl, logs it and returns the body text, and then decodes
 * that text as JSON or, for app info, as XML. BaseUrl must be set before any call, or
 * GetStringAsync throws InvalidOperationException. One shared HttpClient serves all calls, and a
 * non-success status surfaces as an HttpRequestException at the caller's await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GaldaLin.TouchApp.Viewer.Android;

namespace GaldaLin.TouchApp.Viewer.API
{
	// Client of the app's back end; BaseUrl is set from AppInfo.ApiUrl by AppCore.
	public static class ANApi
	{
		private const string TAG = "ANApi";

		/// <summary>
		/// Shared by all calls; a request that runs past the 30-second limit ends in a
		/// TaskCanceledException, which the Fetch methods pass on unchanged.
		/// </summary>
		private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds (30) };

		public static string BaseUrl { get; set; }

		public static async Task<bool> FetchHasSearchEngineAsync (int appId)
		{
			string json = await GetStringAsync ($"apps/{appId}/search/enabled");
			return JsonConvert.DeserializeObject<bool> (json);
		}

		public static async Task<string> FetchSearchUrlAsync (int appId, string query)
		{
			// A null query is sent as an empty q; for example "a b&c" is escaped to "a%20b%26c",
			// so it can't split the query string.
			string json = await GetStringAsync ($"apps/{appId}/search?q={Uri.EscapeDataString (query ?? string.Empty)}");
			// Throws if the body is not a JSON object, and returns null when the object has no Url
			// key.
			return JObject.Parse (json).Value<string> ("Url");
		}

		public static async Task<AppInfo> FetchAppInfoAsync (int appId)
		{
			string xml = await GetStringAsync ($"apps/{appId}/appinfo");
			using (var reader = new StringReader (xml)) {
				return (AppInfo)new XmlSerializer (typeof(AppInfo)).Deserialize (reader);
			}
		}

		public static async Task<List<Tenant>> FetchTenantsAsync (int appId)
		{
			string json = await GetStringAsync ($"apps/{appId}/tenants");
			// A body of literal null deserializes to null, so callers get an empty list rather
			// than null.
			return JsonConvert.DeserializeObject<List<Tenant>> (json) ?? new List<Tenant> ();
		}

		public static async Task<List<PushLog>> FetchPushLogAsync (int appId, int days)
		{
			string json = await GetStringAsync ($"apps/{appId}/pushlog?days={days}");
			return JsonConvert.DeserializeObject<List<PushLog>> (json) ?? new List<PushLog> ();
		}

		private static async Task<string> GetStringAsync (string path)
		{
			if (string.IsNullOrWhiteSpace (BaseUrl))
				throw new InvalidOperationException ("No API url set");
			// TrimEnd leaves exactly one slash at the join: a base ending in "/api/" and the path
			// "apps/5/tenants" give ".../api/apps/5/tenants".
			string url = BaseUrl.TrimEnd ('/') + "/" + path;
			TraceLog.Verbose (TAG, "GET {0}", url);
			using (HttpResponseMessage response = await _client.GetAsync (url)) {
				response.EnsureSuccessStatusCode ();
				return await response.Content.ReadAsStringAsync ();
			}
		}
	}
}
