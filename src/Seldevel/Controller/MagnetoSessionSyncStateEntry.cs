/*
 * Data holder with settable properties that links a magneto unique ID, a sentinel ID and a session
 * ID to a session sync state.
 */
using MagHubShared.SessionSyncState;

namespace Seldevel.Controller
{
    public class MagnetoSessionSyncStateEntry
    {
        public MagnetoSessionSyncStateEntry()
        {
        }

        public string MagnetoUniqueID { get; set; }
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public MagnetoSessionSyncState SessionSyncState { get; set; }
    }
}
