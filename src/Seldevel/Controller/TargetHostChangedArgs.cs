using System.Net;
using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	/// <summary>
	/// Remotable by-value payload reporting a target host change for a collector, with the host ID
	/// and its IP address.
	/// </summary>
	[ConstructClass(ConstructType.MarshalByValue)]
	public class TargetHostChangedArgs : ITargetHostChangedArgs
	{
		public TargetHostChangedArgs()
		{
		}

		public string CollectorID { get; set; }
		public int HostID { get; set; }
		public IPAddress IPAddress { get; set; }
	}
}
