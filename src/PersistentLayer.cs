/*
 * Wraps the app's private preferences file named TouchApp. Instance hands out one shared object.
 * Reads go straight to the preferences, and writes go through the PersistentLayerEditor that Edit
 * returns, taking effect only on Commit.
 */
using System;
using Android.App;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class PersistentLayer
	{
		private const string PREFS_NAME = "TouchApp";

		private static PersistentLayer _instance;
		private static readonly object _lock = new object ();

		private readonly Context _context;
		private readonly ISharedPreferences _prefs;

		// One instance per application context, so a restarted app reads its own preferences.
		public static PersistentLayer Instance {
			get {
				lock (_lock) {
					Context context = Application.Context;
					// A changed Application.Context replaces the cached instance. The lock keeps
					// two threads from creating instances at once.
					if (_instance == null || _instance._context != context)
						_instance = new PersistentLayer (context);
					return _instance;
				}
			}
		}

		private PersistentLayer (Context context)
		{
			_context = context;
			_prefs = context.GetSharedPreferences (PREFS_NAME, FileCreationMode.Private);
		}

		public bool GetBool (string key, bool defValue)
		{
			return _prefs.GetBoolean (key, defValue);
		}

		public string GetString (string key, string defValue)
		{
			return _prefs.GetString (key, defValue);
		}

		public PersistentLayerEditor Edit ()
		{
			return new PersistentLayerEditor (_prefs.Edit ());
		}
	}
}
