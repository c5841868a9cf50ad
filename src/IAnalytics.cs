/*
 * Contract for analytics reporting: events, screen views, pages, urls and errors, plus setting the
 * tenant and app id.
 */
using System;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public interface IAnalytics
	{
		void SendEvent (string cat, string action, string label = null, long? value = null);
		void SendScreenView (string name);
		void SendPage (string pageTitle);
		void SendUrl (string url);
		void SendError (string description, bool fatal = false);
		void SetTenant (int id);
		void SetAppId (string id);
	}
}
