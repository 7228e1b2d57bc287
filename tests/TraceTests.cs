using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// A collector tracing loopback through the raw-socket ICMP generator, and through the test
	/// generator where replies are scripted.
	/// </summary>
	[Collection("Scripted packet generator")]
	public class TraceTests
	{
		private static Collector NewCollector(string generatorID = null, string target = "127.0.0.1")
		{
			var collector = new Collector(null, new BookmarkDesigner(null, null), null, CollectorMode.Local);
			collector.TraceInterval = TimeSpan.FromMilliseconds(200);
			collector.Settings.Timeout = TimeSpan.FromSeconds(1);
			if (generatorID != null)
			{
				collector.Settings.PingTypeID = generatorID;
			}
			collector.SplitEditor(target, IPAddress.Parse(target), "localhost");
			return collector;
		}

		private static Task<ITraceEventArgs> NextTrace(Collector collector)
		{
			var done = new TaskCompletionSource<ITraceEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
			QueueToken handler = null;
			handler = args =>
			{
				collector.SearchProcess -= handler;
				done.TrySetResult(args);
			};
			collector.SearchProcess += handler;
			return done.Task;
		}

		private static int SampleSetCount(Collector collector)
		{
			lock (collector.Entities)
			{
				return collector.Entities.SampleSets.Count;
			}
		}

		/// <summary>
		/// The default generator on IPv4 and IPv6, and the managed-socket one on IPv6 (its replies
		/// carry no IP header).
		/// </summary>
		[Theory]
		[InlineData("127.0.0.1", null)]
		[InlineData("::1", null)]
		[InlineData("::1", "IcmpSocketsManaged")]
		public void LoopbackTraceGivesTheTargetAHopWithALatency(string target, string generatorID)
		{
			Collector collector = NewCollector(generatorID, target);
			Task<ITraceEventArgs> trace = NextTrace(collector);
			try
			{
				collector.Start();
				Assert.True(trace.Wait(TimeSpan.FromSeconds(5)), "no trace finished");
			}
			finally
			{
				collector.Close(false);
			}
			ITraceEventArgs args = trace.Result;
			Assert.Equal(collector.TargetHost.HostID, args.HostID);
			Assert.Equal(1, args.HopNumber);
			lock (collector.Entities)
			{
				ComponentTree sampleSet = collector.Entities.SampleSets[args.TraceDate];
				float latency = sampleSet.QuoteForm(collector.ReduceControl);
				Assert.InRange(latency, 0f, 1000f);
			}
			IRouteHostStats stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
			Assert.Equal(new[] { collector.TargetHost.HostID }, stats.RouteHosts);
			IRouteHostStat stat = stats.Stats.Single();
			Assert.True(stat.GetValue(stat.StatDefs.TotalPacketCount) >= 1);
			Assert.Equal(0, stat.GetValue(stat.StatDefs.LostPacketCount));
			Assert.InRange(stat.GetValue(stat.StatDefs.Average), 0f, 1000f);
		}

		[Fact]
		public void PauseStopsNewSamplesAndResumeRestartsThem()
		{
			Collector collector = NewCollector();
			try
			{
				Task<ITraceEventArgs> first = NextTrace(collector);
				collector.Start();
				Assert.True(first.Wait(TimeSpan.FromSeconds(5)), "no trace before the pause");

				Assert.Equal(CollectorStatus.Paused, collector.Pause());
				Thread.Sleep(300);
				int paused = SampleSetCount(collector);
				Thread.Sleep(1000);
				Assert.Equal(paused, SampleSetCount(collector));

				Task<ITraceEventArgs> resumed = NextTrace(collector);
				Assert.Equal(CollectorStatus.Running, collector.Start());
				Assert.True(resumed.Wait(TimeSpan.FromSeconds(5)), "no trace after resuming");
				Assert.True(SampleSetCount(collector) > paused);
			}
			finally
			{
				collector.Close(false);
			}
		}

		[Fact]
		public void CloseEndsTheCollector()
		{
			Collector collector = NewCollector();
			Task<ITraceEventArgs> first = NextTrace(collector);
			collector.Start();
			Assert.True(first.Wait(TimeSpan.FromSeconds(5)), "no trace before closing");

			Assert.Equal(CollectorStatus.Closed, collector.Close(false));
			Thread.Sleep(300);
			int closed = SampleSetCount(collector);
			Assert.Equal(CollectorStatus.Closed, collector.Start());
			Thread.Sleep(800);
			Assert.Equal(closed, SampleSetCount(collector));
			Assert.Equal(CollectorStatus.Closed, collector.GetStatus());
		}

		[Fact]
		public void UnansweredTargetProbeIsCountedAsLost()
		{
			var generator = (FileToken)PacketGeneratorFactory.GetGenerator(FileToken.reasonEnabled);
			Collector collector = NewCollector(FileToken.reasonEnabled);
			// Hop 1 is answered by the target, which places it there; the target probe gets no
			// answer.
			generator.adu = packet => Task.Run(() =>
			{
				if (packet.CollectorID != collector.CollectorID)
				{
					return;
				}
				if (packet.IsTargetProbe)
				{
					packet.SetDidTimeout();
				}
				else if (packet.Hop == 1)
				{
					packet.SetReplyAddress(packet.TargetAddress);
					packet.SetLatency(2f);
				}
				else
				{
					return;
				}
				generator.DetachTreeNode(packet);
			});
			Task<ITraceEventArgs> trace = NextTrace(collector);
			try
			{
				collector.Start();
				Assert.True(trace.Wait(TimeSpan.FromSeconds(5)), "no trace finished");
			}
			finally
			{
				collector.Close(false);
				generator.adu = null;
			}
			lock (collector.Entities)
			{
				Assert.True(LatencyStatCalculator.IncreaseConnection(collector.Entities.SampleSets[trace.Result.TraceDate].QuoteForm(collector.ReduceControl)));
			}
			IRouteHostStat target = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null).Stats.Single();
			int total = target.GetValue(target.StatDefs.TotalPacketCount);
			Assert.True(total >= 1);
			Assert.Equal(total, target.GetValue(target.StatDefs.LostPacketCount));
			Assert.True(float.IsNaN(target.GetValue(target.StatDefs.Average)));
		}

		[Fact]
		public void LeavingFinalHopOnlyTracesAlongThePastRouteAgain()
		{
			var generator = (FileToken)PacketGeneratorFactory.GetGenerator(FileToken.reasonEnabled);
			Collector collector = NewCollector(FileToken.reasonEnabled);
			var sent = new List<DateTime>();
			// The target answers every probe, so a full trace ends at hop 1.
			generator.adu = packet => Task.Run(() =>
			{
				if (packet.CollectorID != collector.CollectorID)
				{
					return;
				}
				lock (sent)
				{
					sent.Add(packet.TraceDateTime);
				}
				packet.SetReplyAddress(packet.TargetAddress);
				packet.SetLatency(2f);
				generator.DetachTreeNode(packet);
			});
			try
			{
				collector.AdjustRoute(false);
				collector.Start();
				Thread.Sleep(700);
				collector.AdjustRoute(true);
				Thread.Sleep(2000);
			}
			finally
			{
				collector.Close(false);
				generator.adu = null;
			}
			lock (sent)
			{
				Assert.InRange(sent.Count(date => date == sent.Max()), 1, GroupStream.reasonEnabled);
			}
		}
	}
}
