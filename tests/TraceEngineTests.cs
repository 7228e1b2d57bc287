using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Xunit;

namespace Engine.Tests
{
	/// <summary>
	/// The trace engine of one collector with the generator manager and the raw-socket ICMP
	/// generator, without the collector around them.
	/// </summary>
	public class TraceEngineTests
	{
		[Fact]
		public void LoopbackTraceEndsWithTheTargetAtHopOneAndALatency()
		{
			var entities = new ConditionContext();
			var hosts = new Hosts();
			FileSite target = hosts.GetOrAddHost(null, "localhost", IPAddress.Loopback, string.Empty, null);
			hosts.SetTargetHost(target);
			var settings = new CollectorSettings { Timeout = TimeSpan.FromSeconds(1) };
			var status = CollectorStatus.Running;
			var generators = new BookmarkDesigner(null, null);
			var engine = new IconService(entities, hosts, new List<RegistryTree>(), generators, "trace-engine-test", null,
				() => TimeSpan.FromMilliseconds(200), () => status, () => settings, () => false, CancellationToken.None);
			var finished = new TaskCompletionSource<ComponentTree>(TaskCreationOptions.RunContinuationsAsynchronously);
			engine.RegisterCommand += (sampleSet, createdNewRoute) => finished.TrySetResult(sampleSet);
			generators.AddCollector("trace-engine-test", engine.CloneStream, () => status == CollectorStatus.Running);
			try
			{
				generators.ShowIcon(engine.SaveFunction(true));
				Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(5)), "no trace finished");
			}
			finally
			{
				status = CollectorStatus.Paused;
				generators.CancelSchedule("trace-engine-test");
				generators.RemoveCollector("trace-engine-test");
			}
			ComponentTree trace = finished.Task.Result;
			Assert.True(trace.IsComplete);
			Assert.True(trace.RegisterCommand.Hosts.TryGetHopNumber(target, out ushort hop));
			Assert.Equal(1, hop);
			Assert.InRange(trace.QuoteForm(target), 0f, 1000f);
		}
	}
}
