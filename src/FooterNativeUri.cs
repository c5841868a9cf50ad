using System;

namespace GaldaLin.TouchApp.Footer
{
	/// <summary>
	/// A footer link for the app itself, e.g. native://camera?email=a%40b.com&amp;prompt=Hi
	/// </summary>
	public class FooterNativeUri
	{
		public const string NativeScheme = "native";

		/// <summary>
		/// The host part of the link, e.g. "camera".
		/// </summary>
		public string Action { get; private set; }
		public FooterQueryValues QueryValues { get; private set; }

		private FooterNativeUri (string action, FooterQueryValues queryValues)
		{
			Action = action;
			QueryValues = queryValues;
		}

		public static bool IsNativeUri (string url)
		{
			Uri uri;
			return !string.IsNullOrWhiteSpace (url) && Uri.TryCreate (url, UriKind.Absolute, out uri) &&
				string.Equals (uri.Scheme, NativeScheme, StringComparison.OrdinalIgnoreCase);
		}

		public static FooterNativeUri Parse (string url)
		{
			if (!IsNativeUri (url))
				throw new ArgumentException ("Not a native footer url: " + url, nameof(url));

			Uri uri = new Uri (url);
			return new FooterNativeUri (uri.Host, new FooterQueryValues (uri.Query));
		}
	}
}
