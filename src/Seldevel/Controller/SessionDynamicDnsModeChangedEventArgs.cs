using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	/// <summary>
	/// Remotable by-value payload for a change of a session's dynamic DNS mode, holding both the
	/// previous and new modes.
	/// </summary>
	[ConstructClass(ConstructType.MarshalByValue)]
	public class SessionDynamicDnsModeChangedEventArgs : ISessionDynamicDnsModeChangedEventArgs
	{
		public SessionDynamicDnsModeChangedEventArgs()
		{
		}

		public DynamicDnsMode OldMode { get; set; }
		public DynamicDnsMode NewMode { get; set; }
	}
}
