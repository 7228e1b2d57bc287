using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CoreLib;
using Seldevel.Controller;
using Xunit;

namespace Engine.Tests
{
	public class RecordingImportTests : IClassFixture<EngineProcess>
	{
		private readonly IPingServer server;

		public RecordingImportTests(EngineProcess engine)
		{
			server = engine.Server;
		}

		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// A version 4.01 recording, uncompressed: target in the header, times in UTC+2 local time
		/// with a -120 minute offset, a CRC, a gateway and the target on one route of three samples,
		/// and a comment on the second sample.
		/// </summary>
		private static byte[] Recording(uint crc)
		{
			var output = new MemoryStream();
			using (var w = new BinaryWriter(output, Encoding.UTF8))
			{
				void Text(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
				Text("4.01");
				w.Write((byte)0);
				Text("192.0.2.10");
				Text("target.example");
				w.Write((short)-120);
				w.Write(crc);
				w.Write(2);
				w.Write(1);
				w.Write(2); w.Write(0); w.Write(3); w.Write(0); w.Write(1);
				w.Write(3);
				var local = T0.AddHours(2);
				w.Write(local.AddSeconds(-5).ToOADate());
				for (int i = 0; i < 3; i++)
					w.Write(local.AddSeconds(5 * i).ToOADate());
				Text("10.0.0.1"); Text("gw.example"); Text(""); w.Write(3); w.Write(0); w.Write((short)2); w.Write((short)4); w.Write((short)6);
				Text("192.0.2.10"); Text("target.example"); Text(""); w.Write(3); w.Write(0); w.Write((short)10); w.Write((short)20); w.Write((short)30);
				w.Write(1);
				Text("flap"); w.Write(1); w.Write(1);
			}
			return output.ToArray();
		}

		// The engine runs unlicensed with the default product details, so a recording opens only
		// with the CRC of that machine identity.
		private static uint MachineCrc => ToolbarContext.IncreaseConnection(Encoding.UTF8.GetBytes(new AspectLoader().QuoteForm));

		[Fact]
		public void RecordingImportsItsHopsSamplesAndCommentIntoASession()
		{
			string collectorID = server.LoadPP2(Recording(MachineCrc), null, -1, false, null, null);
			ICollector collector = server.GetCollectorByID(collectorID);

			Assert.Equal(IPAddress.Parse("192.0.2.10"), collector.TargetHost.IPAddress);
			Assert.Equal(IPAddress.Parse("10.0.0.1"), collector.GetHost(2).IPAddress);
			var range = collector.GetDataTemporals();
			Assert.Equal(T0, range.Start.ToUniversalTime());
			Assert.Equal(T0.AddSeconds(10), range.End.ToUniversalTime());
			Assert.Equal(20f, collector.GetTargetHostAverageLatency(T0, T0.AddSeconds(10)), 3);
			var comment = Assert.Single(collector.GetComments());
			Assert.Equal("flap", comment.Contents);
			server.CloseCollector(collectorID);
		}

		[Fact]
		public void RecordingWithABadCrcIsRefused()
		{
			var error = Assert.ThrowsAny<Exception>(() => server.LoadPP2(Recording(MachineCrc ^ 1), null, -1, false, null, null));
			Assert.Contains("CrcValidationFailedException", error.Message);
		}
	}
}
