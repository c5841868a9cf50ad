using System;
using System.IO;
using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
	// The app's files folder; every name is relative to it.
	public class FileSys
	{
		private readonly string _root;

		public FileSys (Context context)
		{
			_root = context.FilesDir.AbsolutePath;
		}

		public string GetPath (string name)
		{
			return Path.Combine (_root, name);
		}

		public bool FileExists (string name)
		{
			return !string.IsNullOrWhiteSpace (name) && File.Exists (GetPath (name));
		}

		public Stream OpenRead (string name)
		{
			return File.OpenRead (GetPath (name));
		}

		public Stream OpenWrite (string name)
		{
			string path = GetPath (name);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			return new FileStream (path, FileMode.Create, FileAccess.Write);
		}

		public string ReadAllText (string name)
		{
			return File.ReadAllText (GetPath (name));
		}

		// Written to a temporary file first so a reader never sees half a file.
		public void WriteAllBytes (string name, byte[] data)
		{
			string path = GetPath (name);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			string temp = path + ".tmp";
			File.WriteAllBytes (temp, data);
			File.Move (temp, path, true);
		}
	}
}
