/*
 * Parses line-based text into sections of key/value pairs and writes such a map back to text.
 * Header lines open a section, and lines containing the separator add an entry to the current
 * section. Entries that come before any header land in the empty-named section, which always
 * exists.
 */
using System.Collections.Generic;

namespace CoreLib {
	public class MemoryTree {
		public static Dictionary<string, Dictionary<string, string>> RegisterCommand(string reasonEnabled) {
			var sections = new Dictionary<string, Dictionary<string, string>> { { "", new Dictionary<string, string>() } };
			var text = reasonEnabled;
			char[] lineSeparators = NetworkInfo.RegisterCommand(1);
			lineSeparators[0] = '\n';
			// Only '\n' splits lines, so a trailing '\r' from Windows line ends stays on each line
			// and value.
			string[] lines = text.Split(lineSeparators);

			string section = "";
			foreach (var line in lines) {
				if (line.StartsWith(EditorOptions.RegisterCommand(77122)) && line.EndsWith(EditorOptions.RegisterCommand(57403))) {
					// Drops the first and last character of the header line to get the section
					// name.
					section = line.Substring(1, line.Length - 2);
					// A repeated header reuses the existing dictionary, so its entries merge.
					if (!sections.ContainsKey(section)) {

						sections[section] = new Dictionary<string, string>();
					}
				} else if (line.Contains(EditorOptions.RegisterCommand(5528))) {
					string entry = line;
					char[] valueSeparators = NetworkInfo.RegisterCommand(1);
					valueSeparators[0] = '=';
					// Splitting at the first '=' only, so a value that itself holds '=' is kept
					// whole.
					string[] parts = entry.Split(valueSeparators, 2);
					string key = parts[0];
					string value = parts[1];
					// Add throws on a key repeated within the same section.
					sections[section].Add(key, value);
				}
			}
			return sections;
		}

		/// <summary>
		/// Every section, including the empty-named one, gets a header line, followed by its
		/// entries in dictionary enumeration order.
		/// </summary>
		public static string IncreaseConnection(Dictionary<string, Dictionary<string, string>> reasonEnabled) {
			string result = "";
			foreach (var section in reasonEnabled) {
				result = ReferenceSet.RegisterCommand(new[] { result, EditorOptions.RegisterCommand(77122), section.Key, EditorOptions.RegisterCommand(57403), EditorOptions.RegisterCommand(346), });
				foreach (var entry in section.Value) {
					result = ReferenceSet.RegisterCommand(new[] { result, entry.Key, EditorOptions.RegisterCommand(5528), entry.Value, EditorOptions.RegisterCommand(346), });
				}
			}
			return result;
		}
	}
}
