using ICSharpCode.SharpZipLib.Zip;

namespace CoreLib
{
	/// <summary>
	/// Writes one entry into a zip archive (ZipFileExtensions.WriteEntry).
	/// </summary>
	internal static class IconOptions
	{
		internal static void QuoteForm(ZipFile zipFile, string entryName, string content)
		{
			zipFile.WriteEntry(entryName, content);
		}

		internal static void QuoteForm(ZipFile zipFile, string entryName, byte[] content)
		{
			zipFile.WriteEntry(entryName, content);
		}
	}
}
