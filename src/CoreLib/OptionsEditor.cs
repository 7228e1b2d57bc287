using System;
using System.Net;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// One row of a hop or host grid: the host at a hop, its statistics (Stats, with the figures
    /// the columns read taken out of it) and the display state the grid derives from its
    /// neighbours. The setters that return bool report whether the row changed.
    /// </summary>
    public class OptionsEditor
    {
        public OptionsEditor(int hop)
        {
            Hop = hop;
            IncreaseConnection();
        }

        public int Hop { get; set; }
        public IHost Host { get; set; }
        public ICollector Collector { get; set; }
        public IRouteHostStat Stats { get; private set; }
        public string ConfigName { get; set; }
        public string SentinelName { get; set; }
        public CollectorStatus CollectorStatus { get; set; }

        /// <summary>
        /// The host is the target (hop grids) or the row is filtered (summary grids).
        /// </summary>
        public bool IsTarget { get; private set; }

        public float LastLatency { get; private set; }
        public float Average { get; private set; }
        public float Minimum { get; private set; }
        public float Maximum { get; private set; }
        public float Jitter { get; private set; }
        public int TotalPacketCount { get; private set; }
        public int LostPacketCount { get; private set; }
        public int GoodPacketCount => TotalPacketCount - LostPacketCount;
        public int RouteLength { get; private set; }
        public bool HasAlert { get; private set; }

        /// <summary>
        /// Lost replies in percent of the replies counted.
        /// </summary>
        public float PacketLoss => TotalPacketCount > 0 ? 100f * LostPacketCount / TotalPacketCount : 0f;

        public bool HasTimegraph { get; private set; }
        public float MaxRouteLatency { get; private set; }
        public bool ShouldDrawPacketLoss { get; private set; }

        /// <summary>
        /// The nearest hops above and below with a usable average (null when there is none).
        /// </summary>
        public DockingPaneAttribute PreviousGood { get; private set; }
        public DockingPaneAttribute NextGood { get; private set; }

        /// <summary>
        /// The last round-trip command run against the host and its note.
        /// </summary>
        public string Attempt { get; private set; }
        public string Note { get; private set; }

        public string Name => Host?.HostName;
        public string IPString => Host?.IPAddress?.ToString();

        /// <summary>
        /// The address as a number for sorting (IPv4 below IPv6).
        /// </summary>
        public UInt128? IPInt
        {
            get
            {
                IPAddress address = Host?.IPAddress;
                if (address == null)
                {
                    return null;
                }
                UInt128 value = 0;
                foreach (byte b in address.GetAddressBytes())
                {
                    value = (value << 8) | b;
                }
                return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? value : value + ((UInt128)1 << 32);
            }
        }

        /// <summary>
        /// Back to no statistics.
        /// </summary>
        public void IncreaseConnection()
        {
            Stats = null;
            LastLatency = float.NaN;
            Average = float.NaN;
            Minimum = float.NaN;
            Maximum = float.NaN;
            Jitter = 0f;
            TotalPacketCount = 0;
            LostPacketCount = 0;
            RouteLength = 0;
            HasAlert = false;
        }

        public bool RegisterCommand(int hop, bool isTarget, IHost host)
        {
            bool changed = Hop != hop || IsTarget != isTarget || !ReferenceEquals(Host, host);
            Hop = hop;
            IsTarget = isTarget;
            Host = host;
            return changed;
        }

        public bool RegisterCommand(string attempt, string note)
        {
            bool changed = Attempt != attempt || Note != note;
            Attempt = attempt;
            Note = note;
            return changed;
        }

        /// <summary>
        /// Takes the host's statistics.
        /// </summary>
        public bool InsertToolbar(IRouteHostStat stat)
        {
            StatDefList defs = stat.StatDefs;
            float lastLatency = Read(stat, defs?.LastLatency, float.NaN);
            float average = Read(stat, defs?.Average, float.NaN);
            float minimum = Read(stat, defs?.Minimum, float.NaN);
            float maximum = Read(stat, defs?.Maximum, float.NaN);
            float jitter = Read(stat, defs?.Jitter, 0f);
            int total = Read(stat, defs?.TotalPacketCount, 0);
            int lost = Read(stat, defs?.LostPacketCount, 0);
            int routeLength = Read(stat, defs?.RouteLength, 0);
            bool hasAlert = Read(stat, defs?.HasAlert, false);
            bool changed = !Same(LastLatency, lastLatency) || !Same(Average, average) || !Same(Minimum, minimum) || !Same(Maximum, maximum)
                || !Same(Jitter, jitter) || TotalPacketCount != total || LostPacketCount != lost || RouteLength != routeLength || HasAlert != hasAlert;
            Stats = stat;
            LastLatency = lastLatency;
            Average = average;
            Minimum = minimum;
            Maximum = maximum;
            Jitter = jitter;
            TotalPacketCount = total;
            LostPacketCount = lost;
            RouteLength = routeLength;
            HasAlert = hasAlert;
            return changed;
        }

        public bool SearchStore(DockingPaneAttribute previousGood, DockingPaneAttribute nextGood)
        {
            bool changed = !DockingPaneAttribute.RegisterCommand(PreviousGood, previousGood, 0.001f) || !DockingPaneAttribute.RegisterCommand(NextGood, nextGood, 0.001f);
            PreviousGood = previousGood;
            NextGood = nextGood;
            return changed;
        }

        public bool SaveFunction(float maxRouteLatency)
        {
            bool changed = !Same(MaxRouteLatency, maxRouteLatency);
            MaxRouteLatency = maxRouteLatency;
            return changed;
        }

        /// <summary>
        /// Loss is drawn only when the grid has samples at all and this host lost some.
        /// </summary>
        public bool DisconnectCondition(bool zeroSamplesInSet)
        {
            bool draw = !zeroSamplesInSet && LostPacketCount > 0;
            bool changed = ShouldDrawPacketLoss != draw;
            ShouldDrawPacketLoss = draw;
            return changed;
        }

        public bool CloneStream(bool hasTimegraph)
        {
            bool changed = HasTimegraph != hasTimegraph;
            HasTimegraph = hasTimegraph;
            return changed;
        }

        private static T Read<T>(IRouteHostStat stat, FileQueue<T> column, T fallback)
        {
            return column == null ? fallback : stat.GetValue(column, fallback);
        }

        private static bool Same(float a, float b)
        {
            return a == b || (float.IsNaN(a) && float.IsNaN(b));
        }
    }
}
