/*
 * Extension methods for SharpZipLib's ZipFile. They read an entry into a byte array or a UTF-8
 * string, write an entry from bytes or text in one update transaction, and list file entries.
 * Reads by name pick the first file entry whose name matches without regard to case. Writes wrap a
 * MemoryStream in a small IStaticDataSource adapter so Add can pull the content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace CoreLib
{
	public static class ZipFileExtensions
	{
		class StreamDataSource : IStaticDataSource
		{
			Stream _stream;

			public StreamDataSource()
			{
			}

			public Stream Stream { get => _stream; set => _stream = value; }

			public Stream GetSource()
			{
				return Stream;
			}
		}

		public static byte[] ReadBytes(this ZipFile zipFile, ZipEntry zipEntry)
		{
			// The checked cast throws OverflowException for entries larger than int.MaxValue
			// instead of producing a wrapped negative size.
			byte[] buffer = new byte[checked((int)zipEntry.Size)];
			using (Stream frame = zipFile.GetInputStream(zipEntry))
				frame.ReadExactly(buffer, 0, buffer.Length);
			return buffer;
		}
		public static byte[] ReadBytes(this ZipFile zipFile, string entryName)
		{
			// Directory entries never match. With duplicate names, the first file entry in archive
			// order wins.
			var entry = zipFile.OfType<ZipEntry>().FirstOrDefault(IsMatchingEntry);
			if (entry == null)
				throw new ArgumentException("Zip file doesn't contain entry " + entryName);

			return ReadBytes(zipFile, entry);

			bool IsMatchingEntry(ZipEntry candidate)
			{
				if (candidate.IsFile)
					return string.Equals(candidate.Name, entryName, StringComparison.InvariantCultureIgnoreCase);
				else
					return false;
			}
		}

		public static string ReadText(this ZipFile zipFile, string entryName) => Encoding.UTF8.GetString(ReadBytes(zipFile, entryName));

		public static void WriteEntry(this ZipFile zipFile, string entryName, string content)
		{
			WriteEntry(zipFile, entryName, Encoding.UTF8.GetBytes(content));
		}
		public static void WriteEntry(this ZipFile zipFile, string entryName, byte[] content)
		{
			using (var stream = new MemoryStream(content))
			{
				zipFile.BeginUpdate();
				zipFile.Add(new StreamDataSource { Stream = stream }, entryName);

				// CommitUpdate runs inside the using block, so the MemoryStream is still open when
				// the archive reads it.
				zipFile.CommitUpdate();
			}
		}
		
		public static IEnumerable<ZipEntry> GetFiles(this ZipFile zipFile) => zipFile.OfType<ZipEntry>().Where(q => q.IsFile);
	}
}
