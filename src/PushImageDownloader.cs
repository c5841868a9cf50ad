/*
 * Fetches a page's html over one shared HttpClient with a 30-second timeout and pulls its title
 * out with a regular expression.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public static class PushImageDownloader
	{
		private const string TAG = "PushImageDownloader";

		private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds (30) };
		/// <summary>
		/// The pattern is lazy, case-insensitive and Singleline, so the first title is found even
		/// when it spans lines. Group 1 holds its raw text.
		/// </summary>
		private static readonly Regex _title = new Regex ("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		// The page's <title> text; empty when it has none or can't be loaded.
		public static async Task<string> GetPageTitle (string url)
		{
			try {
				string html = await _client.GetStringAsync (url);
				Match match = _title.Match (html);
				if (!match.Success)
					return string.Empty;
				// Entities are decoded before trimming, so "Tom &amp; Jerry" becomes "Tom &
				// Jerry".
				return WebUtility.HtmlDecode (match.Groups [1].Value).Trim ();
			} catch (Exception e) {
				TraceLog.Warn (TAG, "{0} while getting the title of {1} - {2}", e.GetType ().Name, url, e.Message);
				return string.Empty;
			}
		}
	}
}
