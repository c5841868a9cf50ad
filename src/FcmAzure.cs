/*
 * Registers the device's Firebase push token with an Azure Notification Hub, tagged with the
 * current app id and, for multi-tenant apps with a chosen tenant, the tenant id, for example tags
 * app_12 and tenant_7. A null token is replaced by the current Firebase token, and nothing is
 * registered while no token exists. The blocking Register call runs on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Firebase.Iid;
using WindowsAzure.Messaging;

namespace GaldaLin.TouchApp.Viewer.Android.Push
{
	public static class FcmAzure
	{
		private const string TAG = "FcmAzure";
		private const string HUB_NAME = "YOUR_HUB_NAME";
		private const string CONNECTION_STRING = "YOUR_HUB_CONNECTION_STRING";

		// Registers the push token with the notification hub, tagged with the app and tenant.
		public static async Task RegisterAzureAsync (Context context, string token)
		{
			if (token == null)
				token = FirebaseInstanceId.Instance.Token;
			if (string.IsNullOrWhiteSpace (token)) {
				TraceLog.Warn (TAG, "No push token yet, not registering");
				return;
			}
			var tags = new List<string> { "app_" + AppCore.CurrentAppInfo.AppId };
			if (AppCore.IsMulti) {
				Tenant tenant = AppCore.TenantDB.CurrentTenant;
				if (tenant != null)
					tags.Add ("tenant_" + tenant.Id);
			}
			var hub = new NotificationHub (HUB_NAME, CONNECTION_STRING, context);
			await Task.Run (() => hub.Register (token, tags.ToArray ()));
			TraceLog.Info (TAG, "Registered for push with tags {0}", string.Join (",", tags));
		}
	}
}
