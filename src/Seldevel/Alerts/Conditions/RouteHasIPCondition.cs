/*
 * Sets an alert condition from whether a sample set's route passes through a given IP address or,
 * when a mask is configured, through any address inside that mask.
 */
using NGraphics;
using System;
using System.Linq;
using System.Net;
using Utils;
using Seldevel.Alerts.Conditions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Conditions
{
	public class RouteHasIPCondition : AlertCondition
	{
		public RouteHasIPCondition()
		{
		}

		public override string TypeID => "RouteHasIPCondition";

		public override string TypeName => "RouteHasIPCondition";

		[Setting("203.0.113.10")]
		public string UserEnteredIP
		{
			get;
			set;
		}

		[Setting]
		public string AlertIPMask
		{
			get;
			set;
		}

		protected override void PerformStart()
		{
		}

		protected override void PerformStop()
		{
		}

		public override void NewSample(float sample, DateTime timeStamp)
		{
			// IPAddress.Parse throws on invalid text, so a bad address makes every call fail
			// before any state changes.
			var ipAddress = IPAddress.Parse(UserEnteredIP);
			Mask mask = null;
			if (!string.IsNullOrEmpty(AlertIPMask))
			{
				mask = Mask.Parse(AlertIPMask);
			}
			lock (Collector.Entities)
			{
				// A missing sample set, or one whose route is not in Routes, leaves
				// CurrentConditionState as it was. Only a known route sets it: dataMap on a match,
				// previousAddress otherwise.
				if (!Collector.Entities.SampleSets.TryGetValue(timeStamp, out ComponentTree sampleSet))
				{
					return;
				}
				if (Collector.Entities.Routes.Contains(sampleSet.RegisterCommand))
				{
					if (mask != null)
					{
						CurrentConditionState = sampleSet.RegisterCommand.Hosts.Any(s =>
							mask.Contains(s.Value.IPAddress) || s.Value.IPAddress.Equals(ipAddress))
							? XmlFileLoader.dataMap
							: XmlFileLoader.previousAddress;
					}
					else
					{
						CurrentConditionState = sampleSet.RegisterCommand.Hosts.Any(s => s.Value.IPAddress.Equals(ipAddress))
							? XmlFileLoader.dataMap
							: XmlFileLoader.previousAddress;
					}
				}
			}
		}
	}
}
