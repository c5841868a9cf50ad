/*
 * Thin wrapper over Android's Log. It formats each message with string.Format before writing it at
 * the matching level. Unexpected writes an exception's type name, where it arose and its message
 * at error level.
 */
using System;
using Android.Util;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public static class TraceLog
	{
		public static void Verbose (string tag, string format, params object[] args)
		{
			Log.V (tag, Format (format, args));
		}

		public static void Debug (string tag, string format, params object[] args)
		{
			Log.D (tag, Format (format, args));
		}

		public static void Info (string tag, string format, params object[] args)
		{
			Log.I (tag, Format (format, args));
		}

		public static void Warn (string tag, string format, params object[] args)
		{
			Log.W (tag, Format (format, args));
		}

		public static void Error (string tag, string format, params object[] args)
		{
			Log.E (tag, Format (format, args));
		}

		public static void Unexpected (string tag, Exception e, string where)
		{
			// For an AggregateException, the root exception is reported instead of the wrapper.
			if (e is AggregateException)
				e = e.GetBaseException ();
			Log.E (tag, string.Format ("Unexpected {0} in {1}: {2}", e.GetType ().Name, where, e.Message));
		}

		// Plain messages are passed through untouched so braces in URLs don't break them.
		private static string Format (string format, object[] args)
		{
			// A null format gives an empty message rather than an exception.
			if (format == null)
				return string.Empty;
			if (args == null || args.Length == 0)
				return format;
			return string.Format (format, args);
		}
	}
}
