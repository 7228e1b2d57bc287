using System;

namespace Seldevel.ImportExport
{
	/// <summary>
	/// A recording that may not be opened here: its CRC does not match the expected name, or it
	/// carries none.
	/// </summary>
	public class CrcValidationFailedException : Exception
	{
		public CrcValidationFailedException(bool containsCRC)
			: base(containsCRC ? "The recording's CRC does not match" : "The recording carries no CRC")
		{
			ContainsCRC = containsCRC;
		}

		public bool ContainsCRC { get; private set; }
	}
}
