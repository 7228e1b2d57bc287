using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using CoreLib;
using Newtonsoft.Json.Linq;
using Seldevel.ExceptionManagement;
using Xunit;

namespace Engine.Tests
{
	public class ExceptionAndTargetTests
	{
		static Exception Thrown()
		{
			try
			{
				try { throw new InvalidOperationException("inner fault"); }
				catch (Exception inner) { throw new ApplicationException("outer fault", inner); }
			}
			catch (Exception ex) { return ex; }
		}

		[Fact]
		public void BundleOfThrownExceptionHoldsChainAndStackInJsonAndZip()
		{
			var bundle = new ExceptionBundle(Thrown());

			var json = JObject.Parse(bundle.ToJson());
			var messages = json["ExceptionMessages"].Select(t => (string)t).ToList();
			Assert.Equal(new[] { "System.InvalidOperationException: inner fault", "System.ApplicationException: outer fault" }, messages);
			Assert.Contains(json["OriginalExceptionStackTraces"], t => ((string)t).Contains(nameof(Thrown)));
			Assert.Equal(64, ((string)json["StackTraceHash"]).Length);

			using (var zip = new ZipArchive(new MemoryStream(bundle.ToZip())))
			using (var reader = new StreamReader(zip.GetEntry("report.json").Open()))
			{
				var report = JObject.Parse(reader.ReadToEnd());
				Assert.Equal(messages, report["ExceptionMessages"].Select(t => (string)t).ToList());
				Assert.Equal((string)json["StackTraceHash"], (string)report["StackTraceHash"]);
			}
		}

		[Fact]
		public void TwoEqualExceptionsAreLoggedOnce()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
			try
			{
				using (var store = new StoreSerializer(path, p => { }))
				{
					for (int i = 0; i < 2; i++)
					{
						Exception ex;
						try { throw new IOException("disk gone"); } catch (Exception e) { ex = e; }
						store.IncreaseConnection(new ExceptionBundle(ex));
					}
					var state = Newtonsoft.Json.JsonConvert.DeserializeObject<ExceptionLogState>(File.ReadAllText(path));
					Assert.Single(state.Bundles);
					Assert.Equal(2, state.Occurrences.Single().OccurrenceTimestamps.Count);
					Assert.Single(store.CloneStream(-1));
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Theory]
		[InlineData("example.com", "example.com", "", null)]
		[InlineData("bob@example.com", "example.com", "", null)]
		[InlineData("10.1.2.3", "", "", "10.1.2.3")]
		[InlineData("http://host.example/path", "host.example", "", null)]
		public void TargetsParse(string text, string host, string alias, string ip)
		{
			var target = QueueStream.SaveFunction(text, true);
			Assert.Equal(host, target.Hostname);
			Assert.Equal(alias, target.Alias);
			Assert.Equal(ip == null ? IPAddress.None : IPAddress.Parse(ip), target.IPAddress);
			var again = QueueStream.SaveFunction(target.QuoteForm, true);
			Assert.Equal(target.Hostname, again.Hostname);
			Assert.Equal(target.IPAddress, again.IPAddress);
		}

		[Fact]
		public void BlankTextIsRefused()
		{
			Assert.Throws<AspectStream>(() => QueueStream.SaveFunction("  ", true));
			Assert.Equal(IPAddress.None, QueueStream.DisconnectCondition("a\\b").IPAddress);
		}
	}
}
