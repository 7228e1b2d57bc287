/*
 * Holds the settings for one trace (collector id, interval, hop count, pause threshold, start
 * flag) along with a PageStream delegate. RegisterCommand is the only code that reads the
 * delegate, and it calls it with the given TimeSpan, IsStartTrace and ForcePausedTreshold.
 * Callback must be assigned before RegisterCommand runs.
 */
using System;
using Seldevel;

namespace CoreLib
{
    public class NetworkTree
    {
        public NetworkTree()
        {
        }

        private long _when;
        private DateTime _forcePausedTreshold;
        private PageStream _callback;
        private string _collectorID;
        private TimeSpan _traceInterval;
        private int _mostRecentHopCount;
        private bool _isStartTrace;

        public long When { get => _when; set => _when = value; }
        public DateTime ForcePausedTreshold { get => _forcePausedTreshold; set => _forcePausedTreshold = value; }
        /// <summary>
        /// The getter is private, so outside code can set the delegate but not read or invoke it.
        /// </summary>
        public PageStream Callback { private get => _callback; set => _callback = value; }
        public string CollectorID { get => _collectorID; set => _collectorID = value; }
        public TimeSpan TraceInterval { get => _traceInterval; set => _traceInterval = value; }
        public int MostRecentHopCount { get => _mostRecentHopCount; set => _mostRecentHopCount = value; }
        public bool IsStartTrace { get => _isStartTrace; set => _isStartTrace = value; }

        public void RegisterCommand(TimeSpan _when)
        {
            // The parameter _when hides the field of the same name, so the argument is passed
            // rather than When. A null Callback throws NullReferenceException here.
            Callback(_when, IsStartTrace, ForcePausedTreshold);
        }
    }
}
