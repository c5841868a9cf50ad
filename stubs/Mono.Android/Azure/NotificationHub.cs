// Stand-in for the Azure notification hub client (WindowsAzure.Messaging, stubs/Mono.Android): shows and keeps each registration.
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;

namespace WindowsAzure.Messaging
{
	public class NotificationHub : Java.Lang.Object
	{
		/// Every registration made since the platform booted.
		public static List<Registration> Registrations { get; private set; } = new List<Registration> ();
		static NotificationHub () { Platform.Resetting += () => Registrations = new List<Registration> (); }

		public NotificationHub (string notificationHubPath, string connectionString, Context context)
		{
			Path = notificationHubPath;
			ConnectionString = connectionString;
		}

		public string Path { get; }
		public string ConnectionString { get; }

		public Registration Register (string pnsHandle, params string[] tags)
		{
			// The registration id is built locally from the hub path and handle, and nothing is
			// sent to the hub; the Azure client gets the id back from the service.
			var registration = new Registration (Path + "/" + pnsHandle, pnsHandle, tags ?? new string[0]);
			if (Platform.IsStale)
				return registration;
			lock (Registrations)
				Registrations.Add (registration);
			Platform.Show ($"push: registered {pnsHandle} with hub {Path} tags {string.Join (",", registration.Tags)}");
			return registration;
		}
	}

	public class Registration : Java.Lang.Object
	{
		public Registration (string id, string pnsHandle, IList<string> tags)
		{
			RegistrationId = id;
			PNSHandle = pnsHandle;
			Tags = tags;
		}
		public string RegistrationId { get; }
		public string PNSHandle { get; }
		public IList<string> Tags { get; }
	}
}
