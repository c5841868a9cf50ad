/*
 * Names one URL for Cache.ExecuteUpdates to download and store.
 */
using System;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class BaseCacheRequest
	{
		public string Url { get; private set; }

		public BaseCacheRequest (string url)
		{
			Url = url;
		}
	}
}
