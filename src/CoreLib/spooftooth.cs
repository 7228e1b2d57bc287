/*
 * Keeps per-host statistic values, registers routes, records per-hop trace latencies and indexes
 * traces by time. OutlineService holds one object slot per statistic definition, addressed by each
 * definition's RelativePosition, and moves the whole slot array in and out as MessagePack bytes
 * through StatValues. Aspect pushes one StatDefList into every stat it carries. PcitureScope hands
 * out route ids from a shared counter and guards its route list with a lock. ComponentTree ties a
 * trace to one route, counting itself on that route, while ConditionSerializer keeps traces sorted
 * by timestamp for exact and range lookup.
 */
using Remoting;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.Multicast)]
    public class OutlineService : IRouteHostStat
    {
        private int hostId;
        private StatDefList statDefs;
        private DomainOptions hostStatusMode;
        private DateTime rangeStart;
        private DateTime rangeEnd;

        /// <summary>
        /// One slot per statistic, indexed by RelativePosition; it is empty until ResetValues or
        /// StatValues fills it.
        /// </summary>
        private object[] values;

        public OutlineService()
        {
            values = new object[0];

            this.RangeStart = DateTime.MinValue;
            this.RangeEnd = DateTime.MinValue;
        }

        public OutlineService(int hostId, DomainOptions hostStatusMode, StatDefList statDefs)
            : this()
        {
            HostID = hostId;
            HostStatusMode = hostStatusMode;
            StatDefs = statDefs;

            // Sizes and fills the slots from statDefs; the parameterless constructor skips this
            // and leaves the array empty.
            ResetValues();
        }

        public int HostID
        {
            get { return this.hostId; }
            set { this.hostId = value; }
        }

        public StatDefList StatDefs
        {
            get { return this.statDefs; }
            set { this.statDefs = value; }
        }

        public DomainOptions HostStatusMode
        {
            get { return this.hostStatusMode; }
            set { this.hostStatusMode = value; }
        }

        public DateTime RangeStart
        {
            get { return this.rangeStart; }
            set { this.rangeStart = value; }
        }

        public DateTime RangeEnd
        {
            get { return this.rangeEnd; }
            set { this.rangeEnd = value; }
        }

        public byte[] StatValues
        {
            get { return this.GetStatValues(); }
            set { this.SetStatValues(value); }
        }

        private void SetStatValues(byte[] data)
        {
            // The reset only runs when definitions exist, because ResetValues throws without them;
            // the array is then replaced whole, so its length follows the data, not StatDefs.
            if (StatDefs != null)
            {
                ResetValues();
            }

            // Null or empty input gives an empty array, matching GetStatValues, which writes an
            // empty array as zero bytes.
            if (data == null || data.Length == 0)
            {
                values = new object[0];
            }
            else
            {
                values = MessagePack.MessagePackSerializer.Deserialize<object[]>(data, MessagePack.Resolvers.ContractlessStandardResolver.Instance);
            }
        }

        private byte[] GetStatValues()
        {
            if (values.Length == 0)
            {
                return new byte[0];
            }
            else
            {
                return MessagePack.MessagePackSerializer.NonGeneric.Serialize(typeof(object[]), values, MessagePack.Resolvers.ContractlessStandardResolver.Instance);
            }
        }

        public T GetValue<T>(FileQueue<T> columnType, T defaultValue = default(T))
        {
            if (columnType == null)
            {
                return defaultValue;
            }

            // RelativePosition must fall inside the slot array, or this indexing throws.
            object value = values[columnType.RelativePosition];

            if (value == null)
            {
                return defaultValue;
            }

            if (value is T)
            {
                T valueT = (T)value;
                return valueT;
            }

            // A boxed integer is converted to the enum's underlying type and then unboxed as T, so
            // a stored long 2 read as an int-backed enum yields that enum's 2 member.
            if (typeof(T).IsEnum)
            {
                return (T)Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T)));
            }

            // Mismatched types go through Convert.ChangeType; for example a stored long 5 asked
            // for as int returns 5.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public T GetValue<T>(IHostStatDef columnType, T defaultValue = default(T))
        {
            if (columnType == null)
            {
                return defaultValue;
            }

            object value = values[columnType.RelativePosition];

            if (value == null)
            {
                return defaultValue;
            }

            if (value is T)
            {
                return (T)value;
            }

            // For a Nullable<T> request the value is matched or converted against the inner type;
            // a stored double 3.0 asked for as int? becomes 3.
            Type nullableUnderlyingType = Nullable.GetUnderlyingType(typeof(T));

            if (nullableUnderlyingType != null)
            {
                if (value.GetType() == nullableUnderlyingType)
                {
                    return (T)value;
                }

                return (T)Convert.ChangeType(value, nullableUnderlyingType);
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception x)
            {
                // Conversion failures are rethrown with the column name, requested type and stored
                // type, and the original exception stays as the inner exception.
                throw new ArgumentException(string.Format(EditorOptions.RegisterCommand(71748), columnType.Name, typeof(T), value.GetType()), x);
            }
        }

        public void SetValue<T>(FileQueue<T> columnType, T value)
        {
            if (columnType != null)
            {
                values[columnType.RelativePosition] = value;
            }
        }

        public void SetValue(IHostStatDef columnType, object value)
        {
            values[columnType.RelativePosition] = value;
        }

        public object this[IHostStatDef ColumnType]
        {
            get
            {
                // A null definition reads as null and, in the setter, stores nothing.
                if (ColumnType == null)
                {
                    return null;
                }

                return values[ColumnType.RelativePosition];
            }
            set
            {
                if (ColumnType != null)
                {
                    values[ColumnType.RelativePosition] = value;
                }
            }
        }

        /// <summary>
        /// Rebuilds the slot array with one entry per definition from StatDefs.QuoteForm and writes
        /// each definition's DefaultValue at its RelativePosition, so positions must run from zero
        /// to count minus one.
        /// </summary>
        private void ResetValues()
        {
            if (StatDefs == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(71958));
            }

            IEnumerable<IHostStatDef> columns = StatDefs.QuoteForm();

            values = new object[columns.Count()];

            foreach (IHostStatDef col in columns)
            {
                this[col] = col.DefaultValue;
            }
        }

        public string ShowIcon()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(EditorOptions.RegisterCommand(72079));

            // Needs StatDefs set; a null entry in it reads as null through the indexer.
            sb.AppendFormat(EditorOptions.RegisterCommand(72112),
                this[StatDefs.Jitter],
                this[StatDefs.Average],
                this[StatDefs.Minimum],
                this[StatDefs.Maximum],
                this[StatDefs.LastLatency]);

            return sb.ToString();
        }

        public override string ToString()
        {
            string format = EditorOptions.RegisterCommand(72306);
            return string.Format(format,
                HostID,
                this[StatDefs.LastLatency],
                this[StatDefs.Average],
                this[StatDefs.Minimum],
                this[StatDefs.Maximum],
                this[StatDefs.Jitter]);
        }

        public void ClearStats()
        {
            ResetValues();
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same slot array and a SetValue on
        /// either changes both.
        /// </summary>
        public object InsertToolbar()
        {
            return this.MemberwiseClone();
        }
    }


    [ConstructClass(ConstructType.Multicast)]
    public class Aspect : IRouteHostStats
    {
        private int[] routeHosts;
        private Seldevel.Model.IRouteHostStat[] stats;

        public Aspect()
        {
        }

        public int[] RouteHosts
        {
            get { return this.routeHosts; }
            set { this.routeHosts = value; }
        }

        public Seldevel.Model.IRouteHostStat[] Stats
        {
            get { return this.stats; }
            set { this.stats = value; }
        }

        /// <summary>
        /// Gives every carried stat the same definitions; a null Stats array is left alone.
        /// </summary>
        public void SetStatDefs(StatDefList statDefs)
        {
            if (Stats != null)
            {
                foreach (Seldevel.Model.IRouteHostStat stat in Stats)
                {
                    stat.StatDefs = statDefs;
                }
            }
        }
    }


    public class PcitureScope
    {
        /// <summary>
        /// The last route id handed out; -1 blocks SaveFunction and stops DisconnectCondition from
        /// raising it.
        /// </summary>
        private long lastRouteId;
        private List<RegistryTree> routes = new List<RegistryTree>(4);

        public PcitureScope(int lastRouteId)
        {
            this.lastRouteId = lastRouteId;
        }

        public PcitureScope()
        {
        }

        /// <summary>
        /// Atomic increment, so with the counter at 5 the next route gets 6.
        /// </summary>
        private long NextRouteId()
        {
            return Interlocked.Increment(ref this.lastRouteId);
        }

        public long IncreaseConnection
        {
            get { return this.lastRouteId; }
        }

        /// <summary>
        /// A live read-only view over the list, read without the lock the other members take.
        /// </summary>
        public ReadOnlyCollection<RegistryTree> QuoteForm
        {
            get { return routes.AsReadOnly(); }
        }

        public bool Contains(RegistryTree route)
        {
            lock (routes)
            {
                return routes.Contains(route);
            }
        }

        /// <summary>
        /// Overwrites the counter directly, so the next SaveFunction id is this value plus one.
        /// </summary>
        public void ShowIcon(long lastRouteId)
        {
            this.lastRouteId = lastRouteId;
        }

        public void InsertToolbar(RegistryTree route)
        {
            lock (routes)
            {
                routes.Remove(route);
            }
        }

        public void SearchStore()
        {
            lock (routes)
            {
                routes.Clear();
            }
        }

        /// <summary>
        /// Ids come from the counter, so the route's own RouteID is overwritten.
        /// </summary>
        public void SaveFunction(RegistryTree route)
        {
            if (this.lastRouteId == -1)
            {
                throw new Exception(EditorOptions.RegisterCommand(72446));
            }

            lock (routes)
            {
                route.RouteID = NextRouteId();
                routes.Add(route);
            }
        }

        /// <summary>
        /// Adds a route that already has an id and returns false when it is not added. A match on
        /// RouteID with the same DbID returns false only if it is the very same object, otherwise
        /// it throws; a match with a different DbID just returns false.
        /// </summary>
        public bool DisconnectCondition(RegistryTree route)
        {
            lock (routes)
            {
                RegistryTree tree = routes.FirstOrDefault(x => x.RouteID == route.RouteID);

                if (tree != null)
                {
                    if (tree.DbID == route.DbID && tree.RouteID == route.RouteID)
                    {
                        if (ReferenceEquals(route, tree))
                        {
                            return false;
                        }

                        throw new ArgumentException(EditorOptions.RegisterCommand(72608));
                    }
                }

                if (tree != null)
                {
                    return false;
                }

                // Keeps the counter ahead of loaded ids: with the counter at 10, adding route 15
                // raises it to 15, so SaveFunction next issues 16.
                if (this.lastRouteId != -1)
                {
                    if (route.RouteID > this.lastRouteId)
                    {
                        this.lastRouteId = route.RouteID;
                    }
                }

                routes.Add(route);
                return true;
            }
        }

        /// <summary>
        /// Linear scan returning the first route whose DbID matches, or null.
        /// </summary>
        public RegistryTree CloneStream(long dbId)
        {
            lock (routes)
            {
                for (int i = 0; i < routes.Count; i++)
                {
                    if (routes[i].DbID == dbId)
                    {
                        return routes[i];
                    }
                }

                return null;
            }
        }

        public RegistryTree ProcessResource(long routeId)
        {
            lock (routes)
            {
                return routes.FirstOrDefault(x => x.RouteID == routeId);
            }
        }

        /// <summary>
        /// Finds a stored route with the same hosts or stores this one with a new id; alreadyExists
        /// tells which object came back.
        /// </summary>
        public RegistryTree ReplaceNode(RegistryTree route, out bool alreadyExists)
        {
            lock (routes)
            {
                alreadyExists = false;

                // The incoming route is marked complete even when an existing match is returned
                // instead.
                route.IsComplete = true;

                RegistryTree tree = routes.Where(x => x.Hosts.HasSameHosts(route.Hosts)).FirstOrDefault();

                if (tree != null)
                {
                    alreadyExists = true;
                    return tree;
                }

                // SaveFunction takes the same lock again, which Monitor allows on the same thread.
                SaveFunction(route);
                return route;
            }
        }
    }




    public class ComponentTree
    {
        private long traceNumber;
        private long dbId;
        private RegistryTree route;
        private bool routeChanged;
        private bool isComplete;
        private bool isStartTrace;
        private bool targetPositionerResponded;
        private DateTime traceDatime;
        private TimeSpan traceInterval;
        private ActionSite hostLatencies;

        public ComponentTree()
        {
        }

        /// <summary>
        /// Requires a route and a UTC time; an Unspecified time is relabelled as UTC without
        /// shifting it, so 12:00 Unspecified becomes 12:00 UTC, and a Local time throws.
        /// </summary>
        public ComponentTree(bool isStartTrace, DateTime traceDatime, TimeSpan traceInterval, RegistryTree route)
        {
            if (route == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(72945));
            }

            if (traceDatime.Kind == DateTimeKind.Unspecified)
            {
                traceDatime = DateTime.SpecifyKind(traceDatime, DateTimeKind.Utc);
            }

            if (traceDatime.Kind != DateTimeKind.Utc)
            {
                throw new Exception(string.Format(EditorOptions.RegisterCommand(73026), traceDatime.Kind));
            }

            IsStartTrace = isStartTrace;
            TraceDatime = traceDatime;
            TraceInterval = traceInterval;
            // Going through the property increments the route's counter; the single-route
            // constructor assigns the field directly and does not.
            RegisterCommand = route;
            // Latency storage is built from the route's hosts.
            HostLatencies = ActionSite.RegisterCommand(route.Hosts);
        }

        public ComponentTree(RegistryTree route)
        {
            if (route == null)
            {
                throw new Exception(EditorOptions.RegisterCommand(73168));
            }

            IsStartTrace = false;
            TraceDatime = DateTime.MinValue;
            TraceInterval = TimeSpan.Zero;
            this.route = route;
            HostLatencies = ActionSite.RegisterCommand(route.Hosts);
        }

        public long TraceNumber
        {
            get { return this.traceNumber; }
            set { this.traceNumber = value; }
        }

        public long DbID
        {
            get { return this.dbId; }
            set { this.dbId = value; }
        }

        /// <summary>
        /// Assigning a different route moves this trace's count from the old route to the new one;
        /// the same object is ignored and a null value would fail on the increment.
        /// </summary>
        public RegistryTree RegisterCommand
        {
            get { return this.route; }
            set
            {
                if (ReferenceEquals(route, value))
                {
                    return;
                }

                if (route != null)
                {
                    route.RegisterCommand--;
                }

                route = value;

                route.RegisterCommand++;
            }
        }

        public bool RouteChanged
        {
            get { return this.routeChanged; }
            set { this.routeChanged = value; }
        }

        public bool IsComplete
        {
            get { return this.isComplete; }
            set { this.isComplete = value; }
        }

        public bool IsStartTrace
        {
            get { return this.isStartTrace; }
            set { this.isStartTrace = value; }
        }

        public bool TargetPositionerResponded
        {
            get { return this.targetPositionerResponded; }
            set { this.targetPositionerResponded = value; }
        }

        public DateTime TraceDatime
        {
            get { return this.traceDatime; }
            set { this.traceDatime = value; }
        }

        public TimeSpan TraceInterval
        {
            get { return this.traceInterval; }
            set { this.traceInterval = value; }
        }

        public ActionSite HostLatencies
        {
            get { return this.hostLatencies; }
            set { this.hostLatencies = value; }
        }

        /// <summary>
        /// Maps the host to its hop number on this trace's route, then reads that hop's latency
        /// under the HostLatencies lock; any miss gives false and 0.
        /// </summary>
        public bool IncreaseConnection(Host host, out float latency)
        {
            if (RegisterCommand.Hosts.TryGetHopNumber(host, out ushort hopNumber))
            {
                lock (HostLatencies)
                {
                    if (HostLatencies.TryGetValue(hopNumber, out latency))
                    {
                        return true;
                    }
                }
            }

            latency = 0f;
            return false;
        }

        /// <summary>
        /// Unlike the method above, this returns LatencyStatCalculator.dataMap instead of failing when
        /// the host or its latency is missing.
        /// </summary>
        public float QuoteForm(Host host)
        {
            // The hop lookup and the read both happen inside the lock here, unlike the method
            // above.
            lock (HostLatencies)
            {
                if (RegisterCommand.Hosts.TryGetHopNumber(host, out ushort hopNumber))
                {
                    if (HostLatencies.TryGetValue(hopNumber, out float latency))
                    {
                        return latency;
                    }
                    else
                    {
                        return LatencyStatCalculator.dataMap;
                    }
                }
                else
                {
                    return LatencyStatCalculator.dataMap;
                }
            }
        }

        public string ShowIcon(ushort hopNumber)
        {
            // Formats the stored latency for one hop, reading HostLatencies without taking its
            // lock.
            return LatencyStatCalculator.DisconnectCondition(HostLatencies[hopNumber], 2, EditorOptions.RegisterCommand(1919), EmulatorList.reasonEnabled);
        }

        /// <summary>
        /// Latencies can only be added while the trace is not complete.
        /// </summary>
        private void AddLatency(ushort hopNumber, float latency)
        {
            if (IsComplete)
            {
                throw new Exception(string.Format(EditorOptions.RegisterCommand(72701), hopNumber));
            }

            HostLatencies.IncreaseConnection(hopNumber, latency);
        }

    }

    /// <summary>
    /// Traces keyed and ordered by their timestamp.
    /// </summary>
    public class ConditionSerializer : PluginStream<DateTime, ComponentTree>
    {
        private RegistryTree mostRecentlyUsedRoute;

        public ConditionSerializer()
        {
            // Starts from the shared ComponentDesigner.reasonEnabled route value.
            MostRecentlyUsedRoute = ComponentDesigner.reasonEnabled;
        }

        public RegistryTree MostRecentlyUsedRoute
        {
            get { return this.mostRecentlyUsedRoute; }
            set { this.mostRecentlyUsedRoute = value; }
        }

        /// <summary>
        /// The base call gets a callback that, when invoked, moves the trace one tick later and
        /// retries through this method; the retry's result becomes the return value.
        /// </summary>
        public bool FreeFunction(ComponentTree trace)
        {
            bool idxOk = true;

            FreeFunction(trace.TraceDatime, trace, (tentativeTimestamp, __) =>
            {
                trace.TraceDatime = trace.TraceDatime.AddTicks(1);

                idxOk = FreeFunction(trace);
            });

            return idxOk;
        }


        /// <summary>
        /// Binary search over PublishImage, which must be ascending. A miss returns the complement
        /// of the insertion point: for 10, 20, 30 and time 25 the range narrows to min 2 and max 1,
        /// giving ~2, which is -3. An empty collection gives -1.
        /// </summary>
        public int TestXmlFile(DateTime time)
        {
            int min = 0;
            int max = Count - 1;

            while (min <= max)
            {
                int mid = min + ((max - min) / 2);

                if (time < PublishImage[mid])
                {
                    max = mid - 1;
                }
                else if (time > PublishImage[mid])
                {
                    min = mid + 1;
                }
                else
                {
                    return mid; // item was found
                }
            }

            return ~min;
        }

        /// <summary>
        /// Adds only traces whose timestamp is new and returns how many were skipped; three traces
        /// with two sharing a time add two and return 1.
        /// </summary>
        public int AttachView(IEnumerable<ComponentTree> traces)
        {
            int dupTraces = 0;

            foreach (ComponentTree trace in traces)
            {
                if (!ContainsKey(trace.TraceDatime))
                {
                    Add(trace.TraceDatime, trace);
                }
                else
                {
                    dupTraces++;
                }
            }

            return dupTraces;
        }

        public void LoadEmulator(DateTime start, DateTime end, out int startIndex, out int endIndex)
        {
            // An empty collection, or a start after the last timestamp, gives -1 for both indexes.
            bool newStuff = Count == 0 || start > PublishImage[Count - 1];

            if (newStuff)
            {
                startIndex = -1;
                endIndex = -1;

                return;
            }

            startIndex = TestXmlFile(start);

            endIndex = TestXmlFile(end);

            // Complementing a miss gives the insertion point, the first entry later than the
            // searched time.
            if (startIndex < 0)
            {
                startIndex = ~startIndex;
            }

            if (endIndex < 0)
            {
                endIndex = ~endIndex;
            }

            if (startIndex == Count)
            {
                startIndex = 0;
            }

            // An end beyond every entry is clamped to the last entry.
            if (endIndex == Count)
            {
                endIndex = Count - 1;
            }

            ComponentTree endTrace = QuoteVector[endIndex];

            // A start trace whose interval has not finished by the end time is dropped: with 10,
            // 20, 30, start 15 and end 25, the end index is 2, and if trace 30 is a start trace,
            // 25 is before its time plus interval, so the end becomes 1.
            if (endTrace.IsStartTrace)
            {
                DateTime limit = endTrace.TraceDatime + endTrace.TraceInterval;

                if (end < limit)
                {
                    endIndex = endIndex - 1;
                }
            }

            // An empty range is reported as -1 for both indexes.
            if (endIndex < startIndex)
            {
                startIndex = endIndex = -1;
            }
        }

    }
}
