using System;
using System.IO;
using System.Linq;
using CoreLib;
using ICSharpCode.SharpZipLib.Zip;
using Seldevel.ExceptionManagement;
using Xunit;

namespace Engine.Tests
{
	public class SupportTests
	{
		[Fact]
		public void QueryValueKeepsBase64Padding()
		{
			var query = OutlineQueue.RegisterCommand("http://127.0.0.1/x?id=7&sig=YWJjZA==");
			Assert.Equal("7", query["id"]);
			Assert.Equal("YWJjZA==", query["sig"]);
		}

		[Fact]
		public void BundleKeepsTheExceptionsDataEntries()
		{
			var ex = new InvalidOperationException("collector lost");
			ex.Data["host"] = "127.0.0.1";
			Assert.Equal("127.0.0.1", new ExceptionBundle(ex).ExceptionData.Single()["host"]);
		}

		[Fact]
		public void SquadZipEntriesReadBackWhole()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
			var data = new byte[300000];
			new Random(17).NextBytes(data);
			try
			{
				using (var zf = ZipFile.Create(path))
				{
					IconOptions.QuoteForm(zf, "workspace.json", "{\"a\":1}");
					IconOptions.QuoteForm(zf, "session.pp2", data);
				}
				using (var zf = new ZipFile(path))
				{
					Assert.Equal("{\"a\":1}", zf.ReadText("workspace.json"));
					Assert.Equal(data, zf.ReadBytes("session.pp2"));
				}
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
