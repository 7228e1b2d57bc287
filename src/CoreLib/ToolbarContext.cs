using ICSharpCode.SharpZipLib.Checksum;

namespace CoreLib
{
	/// <summary>
	/// CRC-32 (the zip checksum) of a byte block, as recordings store it to bind a file to a name.
	/// </summary>
	internal static class ToolbarContext
	{
		internal static uint IncreaseConnection(byte[] data)
		{
			var crc = new Crc32();
			crc.Update(data);
			return (uint)crc.Value;
		}
	}
}
