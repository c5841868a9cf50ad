/*
 * Chains preference writes: each Put call records a value on the wrapped editor and returns the
 * same object. Nothing is saved until Commit, which returns whether the write succeeded.
 */
using System;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class PersistentLayerEditor
	{
		private readonly ISharedPreferencesEditor _editor;

		public PersistentLayerEditor (ISharedPreferencesEditor editor)
		{
			_editor = editor;
		}

		public PersistentLayerEditor PutBool (string key, bool value)
		{
			_editor.PutBoolean (key, value);
			return this;
		}

		public PersistentLayerEditor PutString (string key, string value)
		{
			_editor.PutString (key, value);
			return this;
		}

		public bool Commit ()
		{
			return _editor.Commit ();
		}
	}
}
