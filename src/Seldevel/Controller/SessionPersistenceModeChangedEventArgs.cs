using Seldevel.Persistence;
using Remoting;
using Remoting.Internal;

namespace Seldevel.Controller
{
	/// <summary>
	/// Remotable by-value payload for a change of a session's persistence mode, holding both the
	/// previous and the new mode for comparison.
	/// </summary>
	[ConstructClass(ConstructType.MarshalByValue)]
	public class SessionPersistenceModeChangedEventArgs : ISessionPersistenceModeChangedEventArgs
	{
		public SessionPersistenceModeChangedEventArgs()
		{
		}

		public SessionPersistenceMode OldMode { get; set; }
		public SessionPersistenceMode NewMode { get; set; }
	}
}
