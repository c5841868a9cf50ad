/*
 * Keeps offline copies of web resources: ExecuteUpdates downloads each distinct http or https URL
 * and writes its body and its media type as two files, and GetResponse later rebuilds a
 * WebResourceResponse from that pair. Both sides locate the files through FileName, so a given URL
 * always maps to the same pair. The Enabled flag is stored through PersistentLayer and reads as
 * true when it was never written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
	// Offline copies of the pages and files the web view loaded, kept under files/cache/.
	public class Cache
	{
		private const string TAG = "Cache";
		private const string KEY_ENABLED = "cache_enabled";
		private const string FOLDER = "cache";

		private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds (60) };

		public static Cache Instance { get; } = new Cache ();

		private Cache ()
		{
		}

		public bool Enabled {
			get { return PersistentLayer.Instance.GetBool (KEY_ENABLED, true); }
			set { PersistentLayer.Instance.Edit ().PutBool (KEY_ENABLED, value).Commit (); }
		}

		// The stored copy of url, or null when there is none.
		public WebResourceResponse GetResponse (string url)
		{
			if (string.IsNullOrEmpty (url))
				return null;
			string name = FileName (url);
			FileSys fileSys = AppCore.FileSys;
			// Both files must exist; the body is written before its .mime file, so a URL whose
			// update stopped halfway is not served.
			if (!fileSys.FileExists (name) || !fileSys.FileExists (name + ".mime"))
				return null;
			try {
				string mime = fileSys.ReadAllText (name + ".mime");
				TraceLog.Verbose (TAG, "Serving {0} from cache", url);
				// The charset is always given as UTF-8 whatever the stored type, and the opened
				// stream is left for the web view to read.
				return new WebResourceResponse (mime, "UTF-8", fileSys.OpenRead (name));
			} catch (Exception e) {
				TraceLog.Unexpected (TAG, e, nameof (GetResponse));
				return null;
			}
		}

		public async Task ExecuteUpdates (IEnumerable<BaseCacheRequest> requests, CancellationToken token)
		{
			FileSys fileSys = AppCore.FileSys;
			string userAgent = AppCore.DefaultUserAgent;
			// Null requests and non-web URLs are dropped and duplicates fetched once; for example
			// two requests for the same https URL plus one for a data: URL give a single download.
			IEnumerable<string> urls = requests.Where (r => r != null && IsWebUrl (r.Url)).Select (r => r.Url).Distinct ();
			foreach (string url in urls) {
				// Checked between URLs, so a cancel takes effect before the next download starts.
				token.ThrowIfCancellationRequested ();
				try {
					using (var request = new HttpRequestMessage (HttpMethod.Get, url)) {
						if (!string.IsNullOrWhiteSpace (userAgent))
							request.Headers.TryAddWithoutValidation ("User-Agent", userAgent);
						using (HttpResponseMessage response = await _client.SendAsync (request, token).ConfigureAwait (false)) {
							if (!response.IsSuccessStatusCode) {
								TraceLog.Warn (TAG, "Not caching {0}: {1}", url, (int)response.StatusCode);
								continue;
							}
							byte[] body = await response.Content.ReadAsByteArrayAsync (token).ConfigureAwait (false);
							// Falls back to application/octet-stream when the response has no
							// Content-Type.
							string mime = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
							string name = FileName (url);
							fileSys.WriteAllBytes (name, body);
							fileSys.WriteAllBytes (name + ".mime", Encoding.UTF8.GetBytes (mime));
							TraceLog.Verbose (TAG, "Cached {0} ({1}, {2} bytes)", url, mime, body.Length);
						}
					}
				} catch (OperationCanceledException) when (token.IsCancellationRequested) {
					// Rethrown only when the caller's token was cancelled; a client timeout, also
					// an OperationCanceledException, falls to the next catch, is logged, and the
					// loop goes on.
					throw;
				} catch (Exception e) {
					TraceLog.Warn (TAG, "{0} while caching {1} - {2}", e.GetType ().Name, url, e.Message);
				}
			}
		}

		private static bool IsWebUrl (string url)
		{
			return !string.IsNullOrEmpty (url) &&
				(url.StartsWith ("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith ("https://", StringComparison.OrdinalIgnoreCase));
		}

		private static string FileName (string url)
		{
			// Any URL yields 64 lowercase hex characters, so the name is always "cache/" plus 64
			// characters and holds nothing from the URL that a file system could reject.
			byte[] hash = SHA256.HashData (Encoding.UTF8.GetBytes (url));
			return FOLDER + "/" + Convert.ToHexString (hash).ToLowerInvariant ();
		}
	}
}
