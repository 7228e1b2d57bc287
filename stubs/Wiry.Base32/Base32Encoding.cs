// Replaces the Wiry.Base32 package (not served): z-base-32 text of bytes, handed on to SimpleBase.
namespace Wiry.Base32
{
	public sealed class Base32Encoding
	{
		public static readonly Base32Encoding ZBase32 = new Base32Encoding();

		public string GetString(byte[] bytes)
		{
			return SimpleBase.Base32.ZBase32.Encode(bytes);
		}
	}
}
