using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Footer
{
	/// <summary>
	/// The query of a FooterNativeUri as unescaped key/value pairs.
	/// </summary>
	public class FooterQueryValues
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);

		public FooterQueryValues (string query)
		{
			if (string.IsNullOrEmpty (query))
				return;

			foreach (string pair in query.TrimStart ('?').Split ('&', StringSplitOptions.RemoveEmptyEntries)) {
				int eq = pair.IndexOf ('=');
				string key = Uri.UnescapeDataString (eq < 0 ? pair : pair.Substring (0, eq));
				values [key] = eq < 0 ? string.Empty : Uri.UnescapeDataString (pair.Substring (eq + 1));
			}
		}

		/// <summary>
		/// The unescaped value of key, or null when the query does not hold it.
		/// </summary>
		public string GetValue (string key)
		{
			string value;
			return values.TryGetValue (key, out value) ? value : null;
		}
	}
}
