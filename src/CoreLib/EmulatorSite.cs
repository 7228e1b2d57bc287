/*
 * Holds one timestamped set of measurements with host and route identifiers: latency figures,
 * jitter, sent and lost counts, two flags, and route mask, length and ID. The timestamp is fixed
 * at construction; every other value is a settable property with no validation. IncreaseConnection
 * derives a count from SentCount and LostCount. ToString formats part of the values through a
 * format string taken from EditorOptions lookups, and Dispose only marks the object as disposed.
 */
using System;

namespace CoreLib
{
    public class EmulatorSite : OutlineConverter, IDisposable
    {
        private bool hasNonParticipating;
        private bool hasStartStop;
        private float jitter;
        /// <summary>
        /// The three latency values start at -1 rather than 0, so an instance whose latencies were
        /// never assigned reports -1 for each of them.
        /// </summary>
        private float latencyAverage = -1f;
        private float latencyMaximum = -1f;
        private float latencyMinimum = -1f;
        private int lostCount;
        private int sentCount;
        private int hostDbId;
        /// <summary>
        /// Readonly and set only by the constructor, so an instance keeps the time it was created
        /// with.
        /// </summary>
        private readonly DateTime timestamp;

        public EmulatorSite(DateTime timestamp)
        {
            this.timestamp = timestamp;
        }

        public bool HasNonParticipating
        {
            get
            {
                return hasNonParticipating;
            }
            set
            {
                hasNonParticipating = value;
            }
        }
        public bool HasStartStop
        {
            get
            {
                return hasStartStop;
            }
            set
            {
                hasStartStop = value;
            }
        }
        public float Jitter
        {
            get
            {
                return jitter;
            }
            set
            {
                jitter = value;
            }
        }
        public float LatencyAverage
        {
            get
            {
                return latencyAverage;
            }
            set
            {
                latencyAverage = value;
            }
        }
        public float LatencyMaximum
        {
            get
            {
                return latencyMaximum;
            }
            set
            {
                latencyMaximum = value;
            }
        }
        public float LatencyMinimum
        {
            get
            {
                return latencyMinimum;
            }
            set
            {
                latencyMinimum = value;
            }
        }
        public int LostCount
        {
            get
            {
                return lostCount;
            }
            set
            {
                lostCount = value;
            }
        }
        public int SentCount
        {
            get
            {
                return sentCount;
            }
            set
            {
                sentCount = value;
            }
        }
        /// <summary>
        /// Sent minus lost, with no clamping: 100 sent and 3 lost give 97, and a LostCount larger
        /// than SentCount gives a negative result.
        /// </summary>
        public int IncreaseConnection
        {
            get
            {
                return this.SentCount - this.LostCount;
            }
        }
        public int HostDbID
        {
            get
            {
                return hostDbId;
            }
            set
            {
                hostDbId = value;
            }
        }
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
        }

        private long routeBitMask;
        public long RouteBitMask
        {
            get { return routeBitMask; }
            set { routeBitMask = value; }
        }

        private short routeLength;
        public short RouteLength
        {
            get { return routeLength; }
            set { routeLength = value; }
        }

        private int routeId;
        public int RouteID
        {
            get { return routeId; }
            set { routeId = value; }
        }

        public override string ToString()
        {
            // The format arguments alternate label and value in this order: timestamp, both flags,
            // jitter, average latency, sent and lost counts, route mask and route length.
            // LatencyMaximum, LatencyMinimum, HostDbID and RouteID do not appear in the text.
            return String.Format(EditorOptions.RegisterCommand(68073), EditorOptions.RegisterCommand(52191), this.Timestamp, EditorOptions.RegisterCommand(68267), this.HasNonParticipating, EditorOptions.RegisterCommand(68306), this.HasStartStop, EditorOptions.RegisterCommand(68331), this.Jitter, EditorOptions.RegisterCommand(68344), this.LatencyAverage, EditorOptions.RegisterCommand(68373), this.SentCount, EditorOptions.RegisterCommand(68392), this.LostCount, EditorOptions.RegisterCommand(68411), this.RouteBitMask, EditorOptions.RegisterCommand(68436), this.RouteLength);
        }

        private bool disposed;
        /// <summary>
        /// Only sets the disposed flag, and only the first time; nothing else is released, so
        /// repeated Dispose calls change nothing.
        /// </summary>
        protected virtual void RegisterCommand(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.RegisterCommand(true);
        }
    }
}
