/*
 * Meets the condition when latency samples over OverMS together cover at least PercentOver percent
 * of a trailing window of SecondsToExamine ending at the new sample's timestamp. NewSample locks
 * the collector's entities and makes sure the window's samples are loaded. It then walks back from
 * the newest sample, adding up the time each qualifying sample covers. It sets
 * CurrentConditionState to XmlFileLoader.dataMap when the total is enough, otherwise to
 * XmlFileLoader.previousAddress.
 */
using System;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Conditions
{
	public class LatencyOverTimeCondition : AlertCondition
	{
		public LatencyOverTimeCondition()
		{

		}

		public override string TypeID => 
				"LatencyOverTime";

		public override string TypeName => 
				"Latency Over Time";

		[Setting(600)]
		public double SecondsToExamine { get; set; }

		[Setting(250)]
		public float OverMS { get; set; }

		[Setting(5)]
		public float PercentOver { get; set; }

		protected override void PerformStart()
		{

		}

		protected override void PerformStop()
		{

		}

		public override void NewSample(float sample, DateTime timeStamp)
		{
			lock(Collector.Entities)
			{
				TimeSpan spanToExamine = TimeSpan.FromSeconds(SecondsToExamine);
				DateTime timeDown = timeStamp;
				DateTime cutoffStart = timeStamp - spanToExamine;

				Collector.EnsureSampleRangeLoaded(cutoffStart, timeDown);

				TimeSpan totalDownTime = TimeSpan.Zero;
				int samplesChecked = 0;
				// go thru samples, starting at the latest and work backwards to the cutoff time
				for (int traceIndex = Collector.Entities.SampleSets.Count - 1; traceIndex >= 0; traceIndex--)
				{
					samplesChecked++;
					ComponentTree trace = Collector.Entities.SampleSets.QuoteVector[traceIndex];

					if (trace.TraceDatime < cutoffStart)
					{
						break;
					}

					float sampleVal = trace.QuoteForm(Host);

					if(sampleVal <= OverMS && !LatencyStatCalculator.IncreaseConnection(sampleVal))
					{
						continue;       // not interested
					}

					TimeSpan timeDiff = TimeSpan.Zero;

					// A sample covers the gap since the sample before it. A start trace, or the
					// oldest sample in memory, has no usable predecessor, so its own TraceInterval
					// is used.
					if (trace.IsStartTrace || traceIndex == 0)
					{       // this is the first trace (ever)
						timeDiff = trace.TraceInterval;
					}
					else
					{
						timeDiff = trace.TraceDatime - Collector.Entities.SampleSets.QuoteVector[traceIndex - 1].TraceDatime;
					}

					TimeSpan traceTimeTillNow = trace.TraceDatime - cutoffStart;

					// Clamp so a sample close to the cutoff counts only its time inside the
					// window. For example, a 10 s gap on a sample 4 s after cutoffStart adds 4 s.
					if (timeDiff > traceTimeTillNow)
					{
						timeDiff = traceTimeTillNow;
					}

					if (timeDiff > TimeSpan.Zero)
					{
						totalDownTime += timeDiff;
					}

				}

				// With the defaults, 600 s × 5 / 100 gives 30 s of qualifying time to meet the
				// condition.
				TimeSpan timeOverToMatchCondition = TimeSpan.FromMilliseconds(spanToExamine.TotalMilliseconds * (PercentOver / 100.0));

				CurrentConditionState = totalDownTime >= timeOverToMatchCondition ? XmlFileLoader.dataMap : XmlFileLoader.previousAddress;
			}

		}
	}
}
