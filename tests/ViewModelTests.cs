using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using NGraphics;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Settings;
using SkiaSharp;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// The hop grid of a trace and its image, from samples a collector made through the scripted
	/// test generator: hop 1 answers from a router in 5 ms, the target from hop 2 in 20 ms.
	/// </summary>
	[Collection("Scripted packet generator")]
	public class ViewModelTests
	{
		private static readonly IPAddress Router = IPAddress.Parse("10.1.1.1");

		/// <summary>
		/// A session page with no server behind it: its time settings, columns and graph list.
		/// </summary>
		private sealed class SessionPage : PageInfo
		{
			public SessionPage(ConnectionEditor colDefs, IPingServer server = null) : base(null, DisplaySettings.GetDefaults(), new GeneralSettings())
			{
				ColDefs = colDefs;
				TgvmCollection = new ReferenceEventArgs(server, this, false, LicenseStatusMode.Standard);
			}

			public override ReferenceEventArgs TgvmCollection { get; protected set; }
			public override bool RegisterCommand(string key, out ICollector collector) { collector = null; return false; }
			public override string IncreaseConnection() => null;
			public override void QuoteForm(string value) { }
			public override TimeSpan ShowIcon() => TimeSpan.FromSeconds(1);
			public override void InsertToolbar(TimeSpan value) { }
		}

		/// <summary>
		/// A server that knows one collector and answers nothing else.
		/// </summary>
		private class OneCollectorServer : DispatchProxy
		{
			public ICollector Collector;

			protected override object Invoke(MethodInfo method, object[] args)
			{
				return method.Name == nameof(IPingServer.GetCollectorByID) ? Collector : null;
			}
		}

		internal static Collector TraceThreeTimes(bool close = true, Collector collector = null)
		{
			var generator = (FileToken)PacketGeneratorFactory.GetGenerator(FileToken.reasonEnabled);
			if (collector == null)
			{
				collector = new Collector(null, new BookmarkDesigner(null, null), null, CollectorMode.Local);
				collector.SplitEditor("127.0.0.1", IPAddress.Loopback, "localhost");
			}
			collector.TraceInterval = TimeSpan.FromMilliseconds(200);
			collector.Settings.Timeout = TimeSpan.FromSeconds(1);
			collector.Settings.PingTypeID = FileToken.reasonEnabled;
			var traces = 0;
			var done = new ManualResetEventSlim();
			collector.SearchProcess += args => { if (Interlocked.Increment(ref traces) == 3) done.Set(); };
			generator.adu = packet => Task.Run(() =>
			{
				if (packet.CollectorID != collector.CollectorID)
					return;
				packet.SetReplyAddress(packet.Hop == 1 ? Router : packet.TargetAddress);
				packet.SetLatency(packet.Hop == 1 ? 5f : 20f);
				generator.DetachTreeNode(packet);
			});
			try
			{
				collector.Start();
				Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "three traces did not finish");
			}
			finally
			{
				if (close)
					collector.Close(false);
				else
					collector.Pause();
				generator.adu = null;
			}
			return collector;
		}

		internal static ConnectionEditor ColumnDefinitions()
		{
			var colDefs = ConnectionDictionary.IncreaseConnection(LicenseScope.previousAddress, LicenseStatusMode.Standard, false, null);
			colDefs.StatDefs = new StatDefList(new StatDefList(true).ShowIcon());
			return colDefs;
		}

		private static (SessionPage, ProcessViewModel) GridOf(Collector collector)
		{
			var colDefs = ColumnDefinitions();
			var page = new SessionPage(colDefs);
			var range = collector.GetDataTemporals();
			page.il.TimeGraphPeriod = TimeSpan.FromHours(1);
			page.il.TimeGraphRightTime = range.End.AddSeconds(1);
			var layout = new ProcessViewModel(page, colDefs, null, 1f)
			{
				GetTargetHost = () => collector.TargetHost,
				HostHasTimegraph = host => false
			};
			layout.SearchStore(collector);
			layout.DisposeWindow(page.il.FocusRightTime);
			return (page, layout);
		}

		[Fact]
		public void GridRowsAreTheRouteWithItsLatencies()
		{
			var collector = TraceThreeTimes();
			var (_, layout) = GridOf(collector);

			var rows = layout.SaveFunction();
			Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.Hop));
			Assert.Equal(Router, rows[0].Host.IPAddress);
			Assert.Equal(collector.TargetHost, rows[1].Host);
			Assert.True(layout.FinalDestinationReached);
			Assert.Equal(5f, rows[0].Average, 3);
			Assert.Equal(20f, rows[1].LastLatency, 3);
			Assert.True(rows[1].TotalPacketCount >= 3);
			Assert.Equal(0f, rows[1].PacketLoss);
			Assert.Equal(20f, layout.MaxRouteLatency, 3);
		}

		[Fact]
		public void TimeGraphPointsCarryTheTargetsLatency()
		{
			var collector = TraceThreeTimes(false);
			try
			{
				var (page, _) = GridOf(collector);
				var range = collector.GetDataTemporals();
				page.il.OldestTrace = range.Start;
				page.il.MostRecentTrace = range.End;
				var graph = new ProcessTrace();
				graph.AllocateForm(collector, collector.TargetHost, null, page.il, LicenseStatusMode.Standard);
				graph.ViewPeriod = range.End - range.Start + TimeSpan.FromSeconds(2);
				graph.PlotPointCount = 20;
				graph.DisableFunction(true);

				var points = graph.ProcessAspect();
				var plotted = points.Where(p => p.HasData).ToArray();
				Assert.True(plotted.Length >= 3);
				Assert.All(plotted, p => Assert.Equal(20f, p.AverageLatency, 3));
				Assert.All(plotted, p => Assert.Equal(0, p.LostPacketCount));
				// The view starts a second before the first trace: a gap there, not a line.
				Assert.True(points[0].HasNotParticipating && !points[0].HasData);
				// The scale rounds the 20 ms peak up to the next step above it.
				Assert.Equal(30f, graph.MaxLatency);
			}
			finally
			{
				collector.Close(false);
			}
		}

		[Fact]
		public void TraceImageDrawsADotPerHop()
		{
			var collector = TraceThreeTimes();
			var (page, layout) = GridOf(collector);
			var renderer = new ImageServer(page, layout);
			var size = new Size(900, renderer.CloseNode());
			var canvas = new ImageCanvas(size);
			renderer.AttachView(canvas, size, page.ColDefs, null);

			var png = new MemoryStream();
			canvas.GetImage().SaveAsPng(png);
			png.Position = 0;
			using (var bitmap = SKBitmap.Decode(png))
			{
				Assert.Equal(900, bitmap.Width);
				// The graph column marks each hop's average with a red circle (hop 1 at a quarter
				// of the scale, hop 2 at its end), so each hop's row has red in that column.
				for (var row = 1; row <= 2; row++)
				{
					var red = 0;
					for (var x = 600; x < 900; x++)
						for (var y = row * 22; y < row * 22 + 22; y++)
						{
							var pixel = bitmap.GetPixel(x, y);
							if (pixel.Red > 150 && pixel.Green < 120 && pixel.Blue < 150)
								red++;
						}
					Assert.True(red > 5, "no marker in row " + row);
				}
			}
		}

		[Fact]
		public void GraphShownAgainAfterAllAreClearedTakesTheCollectorsTraces()
		{
			var collector = new Collector(null, new BookmarkDesigner(null, null), null, CollectorMode.Local);
			collector.SplitEditor("127.0.0.1", IPAddress.Loopback, "localhost");
			var server = DispatchProxy.Create<IPingServer, OneCollectorServer>();
			((OneCollectorServer)(object)server).Collector = collector;
			var graphs = new SessionPage(ColumnDefinitions(), server).TgvmCollection;
			IHost first = collector.TargetHost;
			graphs.CloseNode(first, collector.CollectorID);
			graphs.CloneStream();

			// The same host, as another object.
			IHost again = new ToolboxDictionary { HostID = first.HostID, IPAddress = first.IPAddress, HostName = first.HostName };
			var graph = graphs.CloseNode(again, collector.CollectorID);
			var when = DateTime.UtcNow.AddMinutes(1);
			graphs.AttachView(new PluginLoader(collector.CollectorID, again.HostID, when), false);
			Assert.Equal(when, graph.MostRecentTime);
		}

		[Fact]
		public void LossCellOfARowWithoutStatsIsEmpty()
		{
			Assert.Equal("", new RegistryStream().IncreaseConnection(new OptionsEditor(1)));
		}
	}

	[CollectionDefinition("Share upload", DisableParallelization = true)]
	public class ShareUploadCollection
	{
	}

	/// <summary>
	/// Sharing a graph online: an engine's trace seen through a client session, uploaded with its
	/// image to the share server stand-in on 127.0.0.1 that the address override names. It runs
	/// alone, as the override, the product details and the scripted generator are process-wide.
	/// </summary>
	[Collection("Share upload")]
	public class ShareUploadTests : IDisposable
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"))).FullName;
		private readonly MemoryOptions productInfo = PageInvoker.ProductInfo;

		public void Dispose()
		{
			PageInvoker.IncreaseConnection(productInfo);
			Directory.Delete(dir, true);
		}

		[Fact]
		public async Task SharedGraphReachesTheShareServerAndItsLinkComesBack()
		{
			PageInvoker.IncreaseConnection(new CloudTests.TempProductInfo(dir));
			var storage = new SettingStorage(dir, null);
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
			using (var share = new ShareServer.ShareStandIn(TestPorts.FreePort(), EditorOptions.RegisterCommand(101183)))
			using (var engine = new PingServer(PageInvoker.ProductInfo, null, storage, null, () => { }, null, false))
			using (var license = new EditorProvider(new LicenseRecordFile(Path.Combine(dir, "license.txt"))))
			{
				share.Start();
				var id = engine.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", null, TimeSpan.FromMilliseconds(200), null, false);
				var collector = ViewModelTests.TraceThreeTimes(false, engine.AddToolbox(id));
				var site = new MainModel(engine, license, DisplaySettings.GetDefaults(), new GeneralSettings(), ViewModelTests.ColumnDefinitions(), (action, delay) => action());
				site.GeneratePackage(collector, false);

				var image = new MemoryStream();
				var renderer = new ImageServer(site, site.TraceGraphViewModel);
				site.TraceGraphViewModel.DisposeWindow(site.il.MostRecentTrace);
				var size = new Size(600, renderer.CloseNode());
				var canvas = new ImageCanvas(size);
				renderer.AttachView(canvas, size, site.ColDefs, null);
				canvas.GetImage().SaveAsPng(image);

				ConditionService.RegisterCommand = new Newtonsoft.Json.Linq.JObject { [EditorOptions.RegisterCommand(100822)] = share.BaseUrl };
				try
				{
					var link = await new DriveTree(license.GetCurrent(), "tests").RegisterCommand(image, site);

					Assert.Equal(share.BaseUrl + "share/1", link);
					var upload = Assert.Single(share.Shares).Body;
					Assert.True(upload.AsSpan().IndexOf(image.ToArray()) >= 0, "the image is not in the upload");
					Assert.Contains(site.SessionID, System.Text.Encoding.Latin1.GetString(upload));
				}
				finally
				{
					ConditionService.RegisterCommand = null;
					collector.Close(false);
				}
			}
		}
	}
}
