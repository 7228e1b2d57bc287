using CoreLib;
using Remoting;
using Remoting.Internal;
using Seldevel.Model;

namespace Seldevel.Controller
{
	[ConstructClass(ConstructType.MarshalByValue)]
	public class HostEventProxy : Remotable, IHostEvents
	{
		public HostEventProxy()
		{
		}

		public static implicit operator HostEventProxy(HostEvents hostEvents)
		{
			// Handlers attached to the source are not carried over.
			return new HostEventProxy { ContractID = hostEvents.ContractID, HostID = hostEvents.HostID };
		}

		public static implicit operator HostEvents(HostEventProxy license)
		{
			return null;
		}

		public event TraceHopHandler TraceHop
		{
			add { base.SubscribeEvent(value, "TraceHop"); }
			remove { base.UnsubscribeEvent(value, "TraceHop"); }
		}

		public event HostNameChangedEventHandler HostNameChanged
		{
			add { base.SubscribeEvent(value, "HostNameResolved"); }
			remove { base.UnsubscribeEvent(value, "HostNameResolved"); }
		}

		public int HostID { get; set; }

		string IHostEvents.ContractID
		{
			get { return this.ContractID; }
			set { this.ContractID = value; }
		}
	}
}
