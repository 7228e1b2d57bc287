/*
 * Plain settable record of one session inside a group, carrying its IDs, config, trace interval,
 * running state and sentinel, with no logic of its own.
 */
using Remoting;

namespace Seldevel.Persistence
{
    /// <summary>
    /// グループに属するセッション。
    /// </summary>
    [ConstructClass(ConstructType.Persistence)]
    public class SquadSession : ISquadSession
    {
        public SquadSession()
        { }

        public int DbID { get; set; }
        public string SessionID { get; set; }
        public int SquadDbID { get; set; }
        public string ConfigID { get; set; }
        public int TraceInterval { get; set; }
        public int RunningState { get; set; }
        public string SentinelID { get; set; }

    }
}
