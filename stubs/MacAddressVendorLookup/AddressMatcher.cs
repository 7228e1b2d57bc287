// Replaces the MacAddressVendorLookup package (not served): MAC address → vendor, from the IEEE
// registry tables (Registry,Assignment,Organization Name,... CSV) that the Debian package ieee-data
// installs under /usr/share/ieee-data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace MacAddressVendorLookup
{
	/// <summary>The vendor table as one stream.</summary>
	public static class ManufBinResource
	{
		private const string Folder = "/usr/share/ieee-data";

		/// <summary>MA-S and MA-M blocks first, then MA-L; the matcher takes the longest prefix.</summary>
		private static readonly string[] Files = {"oui36.csv", "mam.csv", "oui.csv"};

		/// <summary>
		/// The registry files that exist, one after another; an empty stream when there are none, so a
		/// missing table gives lookups without a vendor rather than a failed load.
		/// </summary>
		public static async Task<Stream> GetStream()
		{
			var table = new MemoryStream();
			foreach (var file in Files)
			{
				var path = Path.Combine(Folder, file);
				if (!File.Exists(path))
					continue;
				using (var stream = File.OpenRead(path))
					await stream.CopyToAsync(table);
				table.WriteByte((byte) '\n');
			}
			table.Position = 0;
			return table;
		}
	}

	/// <summary>Reads registry CSV lines into a table of hex prefix → organization name.</summary>
	public class MacVendorBinaryReader
	{
		internal readonly Dictionary<string, string> Organizations = new Dictionary<string, string>(StringComparer.Ordinal);

		/// <summary>Lines whose assignment is not 6 to 9 hex digits (headers, bad lines) are skipped.</summary>
		public async Task Init(Stream stream)
		{
			using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
			{
				string line;
				while ((line = await reader.ReadLineAsync()) != null)
				{
					var fields = SplitCsv(line);
					if (fields.Count < 3 || fields[1].Length < 6 || fields[1].Length > 9 || !IsHex(fields[1]))
						continue;
					var prefix = fields[1].ToUpperInvariant();
					if (!Organizations.ContainsKey(prefix))
						Organizations[prefix] = fields[2].Trim();
				}
			}
		}

		private static bool IsHex(string text)
		{
			foreach (var c in text)
				if (!Uri.IsHexDigit(c))
					return false;
			return true;
		}

		/// <summary>Comma-separated fields; a field in double quotes may hold commas and doubled quotes.</summary>
		private static List<string> SplitCsv(string line)
		{
			var fields = new List<string>();
			var field = new StringBuilder();
			var quoted = false;
			for (var i = 0; i < line.Length; i++)
			{
				var c = line[i];
				if (quoted)
				{
					if (c != '"')
						field.Append(c);
					else if (i + 1 < line.Length && line[i + 1] == '"')
						field.Append(line[++i]);
					else
						quoted = false;
				}
				else if (c == '"')
					quoted = true;
				else if (c == ',')
				{
					fields.Add(field.ToString());
					field.Clear();
				}
				else
					field.Append(c);
			}
			fields.Add(field.ToString());
			return fields;
		}
	}

	public sealed class MacVendorInfo
	{
		public string Organization { get; internal set; }
	}

	public class AddressMatcher
	{
		private readonly Dictionary<string, string> organizations;

		public AddressMatcher(MacVendorBinaryReader reader)
		{
			organizations = reader.Organizations;
		}

		/// <summary>Vendor of the longest registered prefix (36, 28 or 24 bits) of the address; null when none.</summary>
		public MacVendorInfo FindInfo(PhysicalAddress address)
		{
			var hex = address?.ToString();
			if (hex == null || hex.Length < 6)
				return null;
			for (var length = Math.Min(9, hex.Length); length >= 6; length--)
				if (organizations.TryGetValue(hex.Substring(0, length), out var organization))
					return new MacVendorInfo {Organization = organization};
			return null;
		}
	}
}
