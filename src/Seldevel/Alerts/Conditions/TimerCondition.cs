/*
 * Fires a condition once every SecondsBetween seconds, using StartTime, in milliseconds since
 * DateTime's zero value, to remember the last firing.
 */
using System;
using Seldevel.Alerts.Conditions;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Conditions
{
	public class TimerCondition : AlertCondition
	{
		public TimerCondition()
		{
		}

		public override string TypeID => "TimerCondition";

		public override string TypeName => "TimerCondition";

		[Setting(600)]
		public double SecondsBetween
		{
			get;
			set;
		}

		[Setting]
		public double StartTime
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
			CurrentConditionState = XmlFileLoader.previousAddress;
			var convertTime = new DateTime().AddMilliseconds(StartTime).ToLocalTime();
			// With the default of 600, a firing at time T is followed by previousAddress until the
			// first sample at least 600 seconds later. The zero default StartTime makes the very
			// first sample fire.
			if ((timeStamp.ToLocalTime() - convertTime).TotalSeconds >= SecondsBetween)
			{
				if (CurrentConditionState == XmlFileLoader.previousAddress)
				{
					StartTime = timeStamp.Subtract(new DateTime()).TotalMilliseconds;
					CurrentConditionState = XmlFileLoader.dataMap;
				}
			}
		}
	}
}
