using System;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Remoting;

namespace CoreLib
{
    /// <summary>
	/// Delegate for receiving TraceHop events generated on the server. This delegate is
	/// part of the public API and particpates in Remoting and therefore must conform to
	/// the requirements of the Remoting system.  Complying with this requirement is simple:
	/// All serializable types can be passed as parameters.
	/// </summary>
	public delegate void TraceHopHandler(ITraceEventArgs e);

	/// <summary>
	/// Delegate for receiving HostResolved events generated on the server. This delegate is
	/// part of the public API and particpates in Remoting and therefore must conform to
	/// the requirements of the Remoting system.  Complying with this requirement is simple:
	/// All serializable types can be passed as parameters.
	/// </summary>
	public delegate void HostNameResolvedHandler(IHostNameResolutionArgs e);

	/// <summary>
	/// Crosses the remoting boundary as a HostEventProxy surrogate, not as this service object.
	/// </summary>
	[HasSurrogateType(typeof(HostEventProxy))]
	public class HostEvents : RemotableService, IHostEvents
	{
		public HostEvents(int hostID, IServerTransport clientAddress) : base(clientAddress, "Host", false)
		{
			this.HostID = hostID;
			// The client proxy (HostEventProxy) subscribes HostNameChanged as "HostNameResolved".
			AnswerAs("HostNameResolved", nameof(HostNameChanged));
		}

		public event TraceHopHandler TraceHop;

        public void HandleHop(ITraceEventArgs args)
		{
			// With no subscriber the hop event is dropped silently.
			if (TraceHop != null)
				TraceHop(args);
		}

		public event HostNameChangedEventHandler HostNameChanged;

        public void NameResolvedHandler(IHostNameResolutionArgs args)
		{
			if (HostNameChanged != null)
				HostNameChanged(args);
		}
		
		/// <summary>
		/// Sent to clients through the proxy conversion, so it identifies which host the events
		/// belong to.
		/// </summary>
		public int HostID { get; set; } 

		/// <summary>
		/// Explicit implementation so the interface can read and set the ContractID inherited from
		/// the remoting base.
		/// </summary>
		string IHostEvents.ContractID
		{
			get { return this.ContractID; } 
			set { this.ContractID = value; }
		}
	}
}

namespace Seldevel.Controller
{
    public class RequiresImportToStartException : Exception
    {
        /// <summary>
        /// Parameterless form supplies a fixed message for sessions that cannot start without an
        /// imported session file.
        /// </summary>
        public RequiresImportToStartException() : base("A valid import session file is required in order to start a data collector for this session.") { }

        public RequiresImportToStartException(string msg, Exception inner) 
            : base(msg, inner) { }
    }
}
