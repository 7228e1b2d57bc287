using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	/// <summary>
	/// Remotable by-value payload saying whether the host with the given ID now has an alert.
	/// </summary>
	[ConstructClass(ConstructType.MarshalByValue)]
	public class HostHasAlertChangedArgs : IHostHasAlertChangedArgs
	{
		public HostHasAlertChangedArgs()
		{
		}

		public int HostID { get; set; }
		public bool HasAlert { get; set; }
	}
}
