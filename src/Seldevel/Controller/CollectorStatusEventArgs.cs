/*
 * Status-change event payload, constructed by value for remoting, naming a collector, the action
 * taken, its new status and whether it is starting for the first time.
 */
using System;
using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	[ConstructClass(ConstructType.MarshalByValue)]
	public class CollectorStatusEventArgs : ICollectorStatusEventArgs
	{
		public CollectorStatusEventArgs()
		{
		}

		public string CollectorID { get; set; }
		public CollectorAction Action  { get; set; }
		public CollectorStatus NewStatus { get; set; }
		public bool FirstTimeStarted { get; set; }
	}
}
