namespace Seldevel.Controller
{
    using Remoting;
    using CoreLib;

    /// <summary>
    /// You want to encapsulate your expansible service events in a
    /// separate object that the contracted interface refers to via a
    /// string ID.
    /// </summary>
    [Contract(SemanticVersion = "0.0.3")]
    public interface IHostEvents
    {
        /// <summary>
        /// These events are not Member-numbered. Remote clients subscribe through the ContractID
        /// instead.
        /// </summary>
        event TraceHopHandler TraceHop;
        event HostNameChangedEventHandler HostNameChanged;

        [Member(1)]
        string ContractID { get; set; }
        [Member(2)]
        int HostID { get; set; }
    }
}
