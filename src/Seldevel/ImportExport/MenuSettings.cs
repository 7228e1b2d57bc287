using System;
using System.Globalization;
using System.IO;
using CoreLib;

namespace Seldevel.ImportExport
{
	/// <summary>
	/// Header of a legacy recording: version text, a flags byte (bit 0: the rest is zlib-compressed),
	/// then the target's IP and name as strings.
	/// </summary>
	public class MenuSettings
	{
		public decimal FileVersion { get; set; }

		public bool IsCompressed { get; set; }

		public static MenuSettings RegisterCommand(BinaryReader reader, out string targetIP, out string targetName)
		{
			var header = new MenuSettings();
			string version = BuilderService.QuoteForm(reader);
			decimal fileVersion;
			if (!decimal.TryParse(version, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out fileVersion))
			{
				throw new InvalidDataException("Not a PPT file: bad version '" + version + "'");
			}
			header.FileVersion = fileVersion;
			header.IsCompressed = (reader.ReadByte() & 1) != 0;
			targetIP = BuilderService.QuoteForm(reader);
			targetName = BuilderService.QuoteForm(reader);
			return header;
		}
	}
}
