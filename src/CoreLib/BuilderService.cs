using System;
using System.IO;
using System.Text;

namespace CoreLib
{
	/// <summary>
	/// Field readers of the legacy recording layout: strings, sample times and 16-bit latencies.
	/// </summary>
	internal static class BuilderService
	{
		/// <summary>
		/// A string is a 32-bit byte count followed by that many UTF-8 bytes.
		/// </summary>
		internal static string QuoteForm(BinaryReader reader)
		{
			int length = reader.ReadInt32();
			if (length < 0)
			{
				throw new InvalidDataException("Invalid string length in PPT file");
			}
			byte[] bytes = reader.ReadBytes(length);
			if (bytes.Length != length)
			{
				throw new EndOfStreamException();
			}
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// A sample time is an OLE Automation date in the recording machine's local time; adding
		/// timeOffset minutes gives UTC.
		/// </summary>
		internal static DateTime RegisterCommand(double timestamp, int timeOffset)
		{
			return DateTime.SpecifyKind(DateTime.FromOADate(timestamp).AddMinutes(timeOffset), DateTimeKind.Utc);
		}

		/// <summary>
		/// A stored latency is whole milliseconds; negative values are markers: -1 lost, -2, -3, -4
		/// trace start, -5, in the order of LatencyStatCalculator's marker values.
		/// </summary>
		internal static float SearchStore(short latency)
		{
			if (latency >= 0)
			{
				return latency;
			}
			if (latency >= -5)
			{
				return LatencyStatCalculator.reasonEnabled - latency - 1;
			}
			return LatencyStatCalculator.avv;
		}
	}
}
