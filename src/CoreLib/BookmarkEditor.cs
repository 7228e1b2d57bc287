using System;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;

namespace CoreLib
{
	/// <summary>
	/// Decodes an embedded blob with a four-byte header whose fourth byte, inverted, holds flags:
	/// bit 2 means DES-encrypted, bit 8 means deflate-compressed.
	/// </summary>
	internal class BookmarkEditor
	{
		private static string GetAssemblyShortName(Assembly assembly)
		{
			string text = assembly.FullName;
			int num = text.IndexOf(',');
			if (num >= 0)
			{
				text = text.Substring(0, num);
			}
			return text;
		}

		private static byte[] GetPublicKeyToken(Assembly assembly)
		{
			try
			{
				string fullName = assembly.FullName;
				int num = fullName.IndexOf("PublicKeyToken=");
				bool flag = num < 0;
				if (flag)
				{
					num = fullName.IndexOf("publickeytoken=");
				}
				if (num < 0)
				{
					return null;
				}
				// Skips past the fifteen characters of "PublicKeyToken=" to reach the hex digits.
				num += 15;
				// A value starting with 'n' is "null", meaning the assembly is unsigned.
				bool flag2 = fullName[num] == 'n' || fullName[num] == 'N';
				if (flag2)
				{
					return null;
				}
				string s = fullName.Substring(num, 16);
				long num2 = long.Parse(s, NumberStyles.HexNumber);
				byte[] bytes = BitConverter.GetBytes(num2);
				// BitConverter gives little-endian bytes, so reversing restores the token's
				// written order, e.g. hex "0011223344556677" becomes bytes 00 11 22 ... 77.
				Array.Reverse(bytes);
				return bytes;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Holds the lock because the decrypt and inflate buffers are shared static streams reused
		/// on every call.
		/// </summary>
		internal static byte[] QuoteForm(Stream stream)
		{
			byte[] result;
			lock (BookmarkEditor.syncRoot)
			{
				result = BookmarkEditor.InsertToolbar(97L, stream);
			}
			return result;
		}

		/// <summary>
		/// If taking the lock is refused by host protection, decodes without it.
		/// </summary>
		internal static byte[] ShowIcon(long marker, Stream stream)
		{
			try
			{
				return BookmarkEditor.QuoteForm(stream);
			}
			catch (HostProtectionException)
			{
			}
			return BookmarkEditor.InsertToolbar(97L, stream);
		}

		internal static byte[] InsertToolbar(long marker, Stream stream)
		{
			Stream source = stream;
			MemoryStream memoryStream = null;
			// Only the fourth header byte carries meaning; the first three are read and dropped.
			for (int i = 1; i < 4; i++)
			{
				stream.ReadByte();
			}
			ushort num = (ushort)stream.ReadByte();
			num = (ushort)~num;
			bool flag = (num & 2) != 0;
			if (flag)
			{
				DESCryptoServiceProvider descryptoServiceProvider = new DESCryptoServiceProvider();
				byte[] array = new byte[8];
				// After the header come an eight-byte IV and an eight-byte key.
				int num2 = stream.Read(array, 0, 8);
				descryptoServiceProvider.IV = array;
				byte[] array2 = new byte[8];
				stream.Read(array2, 0, 8);
				bool flag2 = true;
				foreach (byte b in array2)
				{
					bool flag3 = b != 0;
					if (flag3)
					{
						flag2 = false;
						break;
					}
				}
				bool flag4 = flag2;
				// An all-zero key in the blob means the executing assembly's public key token is
				// used as the key.
				if (flag4)
				{
					array2 = BookmarkEditor.GetPublicKeyToken(Assembly.GetExecutingAssembly());
				}
				descryptoServiceProvider.Key = array2;
				bool flag5 = BookmarkEditor.decryptBuffer == null;
				if (flag5)
				{
					bool flag6 = BookmarkEditor.decryptCapacity == 2147483647;
					if (flag6)
					{
						BookmarkEditor.decryptBuffer.Capacity = (int)stream.Length;
					}
					else
					{
						BookmarkEditor.decryptBuffer.Capacity = BookmarkEditor.decryptCapacity;
					}
				}
				// Rewinding reuses the shared buffer, so earlier bytes past the new length can
				// remain and show up in ToArray.
				BookmarkEditor.decryptBuffer.Position = 0L;
				ICryptoTransform cryptoTransform = descryptoServiceProvider.CreateDecryptor();
				int inputBlockSize = cryptoTransform.InputBlockSize;
				int outputBlockSize = cryptoTransform.OutputBlockSize;
				byte[] array3 = new byte[cryptoTransform.OutputBlockSize];
				byte[] array4 = new byte[cryptoTransform.InputBlockSize];
				int i;
				// Stops one block short so the last block, including padding, goes through
				// TransformFinalBlock.
				for (i = (int)stream.Position; (long)(i + inputBlockSize) < stream.Length; i += inputBlockSize)
				{
					int num3 = stream.Read(array4, 0, inputBlockSize);
					int count = cryptoTransform.TransformBlock(array4, 0, inputBlockSize, array3, 0);
					BookmarkEditor.decryptBuffer.Write(array3, 0, count);
				}
				int num4 = stream.Read(array4, 0, (int)(stream.Length - (long)i));
				byte[] array5 = cryptoTransform.TransformFinalBlock(array4, 0, (int)(stream.Length - (long)i));
				BookmarkEditor.decryptBuffer.Write(array5, 0, array5.Length);
				source = BookmarkEditor.decryptBuffer;
				// Decompression, if flagged, then reads the decrypted bytes from the start.
				source.Position = 0L;
				memoryStream = BookmarkEditor.decryptBuffer;
			}
			bool flag7 = (num & 8) != 0;
			if (flag7)
			{
				bool flag8 = BookmarkEditor.inflateBuffer == null;
				if (flag8)
				{
					bool flag9 = BookmarkEditor.inflateCapacity == -2147483648;
					if (flag9)
					{
						BookmarkEditor.inflateBuffer.Capacity = (int)source.Length * 2;
					}
					else
					{
						BookmarkEditor.inflateBuffer.Capacity = BookmarkEditor.inflateCapacity;
					}
				}
				BookmarkEditor.inflateBuffer.Position = 0L;
				DeflateStream deflateStream = new DeflateStream(source, CompressionMode.Decompress);
				int num5 = 1000;
				byte[] array6 = new byte[num5];
				int num6;
				// Reads stop at the first read returning fewer than 1000 bytes.
				do
				{
					num6 = deflateStream.Read(array6, 0, num5);
					bool flag10 = num6 > 0;
					if (flag10)
					{
						BookmarkEditor.inflateBuffer.Write(array6, 0, num6);
					}
				}
				while (num6 >= num5);
				memoryStream = BookmarkEditor.inflateBuffer;
			}
			bool flag11 = memoryStream != null;
			byte[] result;
			if (flag11)
			{
				result = memoryStream.ToArray();
			}
			else
			{
				// Neither flag set: the rest of the stream after the header is returned as is.
				byte[] array7 = new byte[(int)(stream.Length - stream.Position)];
				int num7 = stream.Read(array7, 0, (int)array7.Length);
				result = array7;
			}
			return result;
		}

		private static readonly object syncRoot = new object();

		private static readonly int decryptCapacity = int.MaxValue;

		private static readonly int inflateCapacity = int.MinValue;

		private static readonly MemoryStream decryptBuffer = new MemoryStream(0);

		private static readonly MemoryStream inflateBuffer = new MemoryStream(0);

		private static readonly byte reserved;
	}
}
