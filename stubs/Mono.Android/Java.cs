// Stand-in for the Java runtime types of Mono.Android (Java.Lang, Java.IO) used by the app.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Java.Lang
{
	public interface ICharSequence { }

	public class Object : IDisposable, Android.Runtime.IJavaObject
	{
		internal object Boxed;
		/// <summary>
		/// Always zero here; in Mono.Android it is the JNI reference to the Java peer.
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;
		public bool IsDisposed { get; private set; }
		public void Dispose() { Dispose(true); IsDisposed = true; }
		protected virtual void Dispose(bool disposing) { }
		public override string ToString() => Boxed is Array a ? "[" + string.Join(", ", a.Cast<object>()) + "]" : Boxed?.ToString() ?? GetType().Name;
		public T[] ToArray<T>() => Boxed is Array a ? a.Cast<T>().ToArray() : null;

		public static implicit operator Object(Object[] array) => array == null ? null : new Object { Boxed = array };
		public static explicit operator Object[](Object value) => value?.Boxed as Object[];
		public static implicit operator Object(string value) => value == null ? null : new String(value);
		public static implicit operator Object(int value) => new Object { Boxed = value };
		public static implicit operator Object(long value) => new Object { Boxed = value };
		public static implicit operator Object(bool value) => new Object { Boxed = value };
		public static implicit operator Object(double value) => new Object { Boxed = value };
		public static implicit operator Object(float value) => new Object { Boxed = value };
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) { this.value = value ?? ""; Boxed = this.value; }
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is String s && s.value == value;
		public override int GetHashCode() => value.GetHashCode();
		public static implicit operator String(string value) => value == null ? null : new String(value);
		public static implicit operator string(String value) => value?.value;
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception inner) : base(message, inner) { }
	}
	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception inner) : base(message, inner) { }
	}
	public class RuntimeException : Exception { public RuntimeException(string message) : base(message) { } }
	public class IllegalArgumentException : RuntimeException { public IllegalArgumentException(string message) : base(message) { } }
	public class IllegalStateException : RuntimeException { public IllegalStateException(string message) : base(message) { } }
}

namespace Java.IO
{
	public class IOException : Java.Lang.Exception
	{
		public IOException(string message) : base(message) { }
		public IOException(string message, System.Exception inner) : base(message, inner) { }
	}
	public class FileNotFoundException : IOException { public FileNotFoundException(string message) : base(message) { } }

	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		/// <summary>
		/// A null dir throws here, while Java treats a null parent like the one-argument
		/// constructor; the same holds for a null string dir below.
		/// </summary>
		public File(File dir, string name) : this(System.IO.Path.Combine(dir.Path, name)) { }
		public File(string dir, string name) : this(System.IO.Path.Combine(dir, name)) { }
		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));
		/// <summary>
		/// Built from the absolute path, so a bare name such as "a.txt" has a parent here, where
		/// Java's getParentFile returns null.
		/// </summary>
		public File ParentFile => System.IO.Path.GetDirectoryName(AbsolutePath) is string p ? new File(p) : null;
		public bool IsDirectory => System.IO.Directory.Exists(Path);
		public bool IsFile => System.IO.File.Exists(Path);
		public bool Exists() => IsFile || IsDirectory;
		public long Length() => IsFile ? new System.IO.FileInfo(Path).Length : 0;
		public bool Mkdirs()
		{
			if (Exists())
				return false;
			System.IO.Directory.CreateDirectory(Path);
			return true;
		}
		public bool Delete()
		{
			if (IsFile) { System.IO.File.Delete(Path); return true; }
			if (IsDirectory && !System.IO.Directory.EnumerateFileSystemEntries(Path).Any()) { System.IO.Directory.Delete(Path); return true; }
			return false;
		}
		public File[] ListFiles() => IsDirectory ? System.IO.Directory.GetFileSystemEntries(Path).OrderBy(p => p).Select(p => new File(p)).ToArray() : null;
		public override string ToString() => Path;
		/// <summary>
		/// Compares absolute paths, so "a" equals its full path here, unlike Java, which compares
		/// the paths as given.
		/// </summary>
		public override bool Equals(object obj) => obj is File f && f.AbsolutePath == AbsolutePath;
		public override int GetHashCode() => AbsolutePath.GetHashCode();
	}
}
