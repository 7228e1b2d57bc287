/*
 * Meets the condition when, while the predicted MOS is below the MOS setting, samples cover at
 * least PercentOver percent of a trailing SecondsToExamine window. NewSample fetches route-host
 * stats for the window and host and computes one MOS value with a Jint script engine. It then runs
 * the same backwards time-summing walk over samples as the latency-over-time condition.
 * CalculateValue executes each JavaScript stat definition, gathers their declared stat
 * dependencies, binds each dependency's value from Stats into the engine and invokes the MOS
 * equation.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Seldevel.Common.Filter;
using Seldevel.Settings;
using Seldevel.Model;
using Jint;
using Jint.Native;
using CoreLib;

namespace Seldevel.Alerts.Conditions
{
	public class MOSCondition : AlertCondition
	{
		public MOSCondition()
		{
		}

		public override string TypeID =>
			"MOS";

		public override string TypeName =>
			"Predicted MOS";

		[Setting(4.0)]
		public float MOS { get; set; }

		[Setting(3600)]
		public double SecondsToExamine { get; set; }

		[Setting(5)]
		public float PercentOver { get; set; }

		/// <summary>
		/// These read from Stats and yield NaN, or 0 for the packet counts, while no stats have
		/// been found.
		/// </summary>
		public float Average => Stats?.StatDefs.Average[Stats] ?? float.NaN;
		
		public float Jitter => Stats?.StatDefs.Jitter[Stats] ?? float.NaN;

		public double TotalPacketCount => Stats?.StatDefs.TotalPacketCount[Stats] ?? 0;

		public double LostPacketCount => Stats?.StatDefs.LostPacketCount[Stats] ?? 0;

		public string[] StatsNeeded { get; set; }

		public IRouteHostStat Stats { get; set; }

		protected override void PerformStart()
		{

		}

		protected override void PerformStop()
		{

		}

		public override void NewSample(float sample, DateTime timeStamp)
		{
			var timeInterval = TimeSpan.FromSeconds(SecondsToExamine);
			var timeDown = timeStamp;
			DateTime cutoffStart = timeStamp - timeInterval;

			// FirstOrDefault leaves Stats null when no returned stats match the host's HostID.
			Stats = Collector.GetTraceStats(cutoffStart, timeStamp, Host.HostID).Stats
				.Where(s => s.HostID == Host.HostID).FirstOrDefault();

			lock (Collector.Entities)
			{
				double mos = CalculateValue(Stats);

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

					// mos is one value for the whole window, so this skips either every sample or
					// none. When the MOS is low, the result depends only on how much of the window
					// the samples cover.
					if (MOS <= mos)
					{
						continue;       // not interested
					}

					TimeSpan timeDiff = TimeSpan.Zero;

					if (trace.IsStartTrace || traceIndex == 0)
					{       // this is the first trace (ever)
						timeDiff = trace.TraceInterval;
					}
					else
					{
						timeDiff = trace.TraceDatime - Collector.Entities.SampleSets.QuoteVector[traceIndex - 1].TraceDatime;
					}

					TimeSpan traceTimeTillNow = trace.TraceDatime - cutoffStart;

					if (timeDiff > traceTimeTillNow)
					{
						timeDiff = traceTimeTillNow;
					}

					if (timeDiff > TimeSpan.Zero)
					{
						totalDownTime += timeDiff;
					}

				}

				// With the defaults, 3600 s × 5 / 100 gives 180 s.
				TimeSpan timeOverToMatchCondition = TimeSpan.FromMilliseconds(timeInterval.TotalMilliseconds * (PercentOver / 100.0));

				CurrentConditionState = totalDownTime >= timeOverToMatchCondition ? XmlFileLoader.dataMap : XmlFileLoader.previousAddress;
			}
		}

		public double CalculateValue(IRouteHostStat stats)
		{
			var jsFuncsCfgsToLoad = StatDefs.QuoteForm().Concat(StatDefs.ScriptedDefs).Where(d => d is IJSFuncStat).ToList();

			// Reset on each call so that dependency names from an earlier evaluation are not
			// carried over.
			StatsNeeded = new string[0];
			foreach (var cfgToLoad in jsFuncsCfgsToLoad.ToList())
			{
				var jsCfg = Config.GetSourceCfg(cfgToLoad);
				Engine.Execute(jsCfg.Value<string>(F.Source));

				// The dependencies of every definition loaded are bound below, each once.
				StatsNeeded = StatsNeeded.Union(jsCfg[F.MetaData][F.StatDefDependencies].Values<string>()).ToArray();
			}

			// Binding and invoking happen under one lock on Engine, so other code that locks
			// Engine cannot swap bound values in between.
			lock (Engine)
			{
				foreach (var varNeeded in StatsNeeded)
				{
					IHostStatDef statDef = Stats.StatDefs[varNeeded];
					var statVal = Stats[statDef];
					Jint.Engine setVal = Engine.SetValue(varNeeded ?? "", statVal);
				}

				// The result is returned directly if it is a number and parsed if it is a string.
				// A null result gives 0, and any other script type throws.
				JsValue val = Engine.Invoke(F.MOSEquationConfig, new DatabaseResolver());

				if (val != null)
				{
					if (val.IsNumber())
					{
						return val.AsNumber();
					}
					if (val.IsString())
					{
						// double.Parse uses the current culture and throws FormatException for
						// text that is not a number.
						return double.Parse(val.AsString());
					}
					throw new System.Exception(F.CouldNotResolveMOS);
				}
				else
				{
					return 0;
				}
			}
		}

    }
}
