/*
 * Meets the condition when the trace at the sample's timestamp uses a different route object than
 * last time, and that route contains a host that was absent before. If RouteMask is set, a new
 * host meets the condition only when the matcher rejects its IP address. PreviousRoute carries
 * state between calls. The call returns without changing anything when there is no trace at that
 * time or its route is not among the known routes.
 */
using System;
using System.Linq;
using Seldevel.Settings;
using CoreLib;

namespace Seldevel.Alerts.Conditions
{
	public class RouteChangedCondition : AlertCondition
	{
		public RouteChangedCondition()
		{

		}

		public override string TypeID => 
				"RouteChanged";

		public override string TypeName => 
				"Route Changed";

		[Setting()]
		public string RouteMask { get; set; }

		[MetaUI.MetaSettingIgnore]
		public RegistryTree PreviousRoute { get; set; }

		protected override void PerformStart()
		{

		}

		protected override void PerformStop()
		{

		}

		public override void NewSample(float sample, DateTime timeStamp)
		{
			// The matcher is rebuilt from RouteMask on every call and stays null when the mask is
			// empty.
			global::Utils.ActivityEventArgsSelectionType matcher = null;

			if(!string.IsNullOrEmpty(RouteMask))
			{
				matcher = global::Utils.ActivityEventArgsSelectionType.DisconnectCondition(RouteMask);
			}

			lock(Collector.Entities)
			{
				if (!Collector.Entities.SampleSets.TryGetValue(timeStamp, out ComponentTree trace))
				{
					return;
				}

				if (!Collector.Entities.Routes.QuoteForm.Contains(trace.RegisterCommand))
				{
					return;
				}

				if (!(PreviousRoute is null))
				{
					// This is a reference comparison: an equal route held in another object still
					// counts as a change.
					if (!object.ReferenceEquals(PreviousRoute, trace.RegisterCommand))
					{   // different route than before
						foreach (var hostInRoute in trace.RegisterCommand.Hosts)
						{
							if (!PreviousRoute.Hosts.Contains(hostInRoute))
							{   // host is in the new route, but not in the old route

								if (!(matcher is null))
								{
									// A new host that the matcher accepts is passed over, and the
									// loop tries the next new host. The first host it rejects
									// meets the condition.
									CurrentConditionState = matcher.QuoteForm(hostInRoute.Value.IPAddress)
										? XmlFileLoader.previousAddress : XmlFileLoader.dataMap;

									if (CurrentConditionState == XmlFileLoader.dataMap)
									{
										PreviousRoute = trace.RegisterCommand;
										return;
									}
								}
								else
								{
									PreviousRoute = trace.RegisterCommand;
									CurrentConditionState = XmlFileLoader.dataMap;
									return;
								}
							}
						}

						{   // route was changed, however we did not find a host not in the old route
							// PreviousRoute is left unchanged here, so the next sample is compared
							// against the same older route.
							CurrentConditionState = XmlFileLoader.previousAddress;
							return;
						}

					}

				}

				// route did not change
				CurrentConditionState = XmlFileLoader.previousAddress;
				// This is also reached on the first sample, when PreviousRoute is null, so that
				// sample only records its route and never meets the condition.
				PreviousRoute = trace.RegisterCommand;
			}

		}
	}
}
