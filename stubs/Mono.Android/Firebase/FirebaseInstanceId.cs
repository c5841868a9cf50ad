// Stand-in for Firebase's instance id (Firebase.Iid, stubs/Mono.Android): a push token made once per phone data folder.
using System;
using System.IO;
using Android.Runtime;

namespace Firebase.Iid
{
	public class FirebaseInstanceId : Java.Lang.Object
	{
		static FirebaseInstanceId instance;
		static FirebaseInstanceId () { Platform.Resetting += () => instance = null; }

		public static FirebaseInstanceId Instance => instance ?? (instance = new FirebaseInstanceId ());

		string token;
		public string Token {
			get {
				if (token != null)
					return token;
				string file = Path.Combine (Platform.DataDir, "firebase-token");
				if (File.Exists (file))
					token = File.ReadAllText (file).Trim ();
				if (string.IsNullOrEmpty (token)) {
					// The token is made locally from a new GUID and is never fetched from
					// Firebase's servers.
					token = "standin-" + Guid.NewGuid ().ToString ("N");
					File.WriteAllText (file, token);
					Platform.Show ($"push: new firebase token {token}");
				}
				return token;
			}
		}
	}
}
