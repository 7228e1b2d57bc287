using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// Generator manager of the engine: hands a collector's probes to the generator its settings
    /// picked, routes each answer back to that collector by CollectorID, and runs each
    /// collector's next trace when its schedule (NetworkTree.When, ProjectType clock) is due.
    /// </summary>
    public class BookmarkDesigner
    {
        private readonly ConcurrentDictionary<string, Action<PacketInformation>> collectors = new ConcurrentDictionary<string, Action<PacketInformation>>();
        private readonly ConcurrentDictionary<string, Func<bool>> canTrace = new ConcurrentDictionary<string, Func<bool>>();
        private readonly ConcurrentDictionary<string, Timer> schedules = new ConcurrentDictionary<string, Timer>();
        private readonly ConcurrentDictionary<(string, DateTime), ushort> truncatedTraces = new ConcurrentDictionary<(string, DateTime), ushort>();
        private readonly HashSet<IPacketGenerator> generators = new HashSet<IPacketGenerator>();

        public event TextFileSerializer RegisterCommand;

        /// <summary>
        /// The packet generators on offer, as the pages list them.
        /// </summary>
        public static List<PacketGenInfo> aeu => PacketGeneratorFactory.RegisteredPacketGenerators;

        /// <summary>
        /// The engine passes two callbacks here; the generator manager does not call them.
        /// </summary>
        public BookmarkDesigner(Action onActivity, Action onIdle)
        {
        }

        /// <summary>
        /// Answers for collectorID go to onResponse from now on; its scheduled traces run only
        /// while isTracing (when given) says so.
        /// </summary>
        public void AddCollector(string collectorID, Action<PacketInformation> onResponse, Func<bool> isTracing = null)
        {
            collectors[collectorID] = onResponse;
            canTrace[collectorID] = isTracing ?? (() => true);
        }

        public void RemoveCollector(string collectorID)
        {
            collectors.TryRemove(collectorID, out _);
            canTrace.TryRemove(collectorID, out _);
        }

        /// <summary>
        /// Drops the collector's scheduled trace (paused or closed).
        /// </summary>
        public void CancelSchedule(string collectorID)
        {
            if (schedules.TryRemove(collectorID, out Timer timer))
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// Sends the probes through the generator of their packet type.
        /// </summary>
        public void ProcessResource(PacketInformation[] packets)
        {
            if (packets.Length == 0)
            {
                return;
            }
            try
            {
                IPacketGenerator generator = PacketGeneratorFactory.GetGenerator(packets[0].PacketTypeID);
                lock (generators)
                {
                    if (generators.Add(generator))
                    {
                        generator.OnPacketResponse += OnPacketResponse;
                        generator.ContextException += (e, collectorID) => RegisterCommand?.Invoke(e);
                    }
                }
                generator.SendPackets(packets);
            }
            catch (Exception e)
            {
                RegisterCommand?.Invoke(e);
            }
        }

        /// <summary>
        /// Answers of the trace beyond hop are dropped from now on (its target answered closer).
        /// </summary>
        public void IncreaseConnection(string collectorID, DateTime traceDate, ushort hop)
        {
            truncatedTraces[(collectorID, traceDate)] = hop;
        }

        /// <summary>
        /// Runs the scheduled trace when due; it replaces the collector's earlier schedule, so one
        /// chain of traces runs per collector.
        /// </summary>
        public void ShowIcon(NetworkTree schedule)
        {
            long delayTicks = Math.Max(0, schedule.When - ProjectType.RegisterCommand());
            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                schedules.TryRemove(new KeyValuePair<string, Timer>(schedule.CollectorID, timer));
                if (!collectors.ContainsKey(schedule.CollectorID) || !canTrace.TryGetValue(schedule.CollectorID, out Func<bool> isTracing) || !isTracing())
                {
                    return;
                }
                try
                {
                    schedule.RegisterCommand(TimeSpan.FromTicks(schedule.TraceInterval.Ticks / Math.Max(1, schedule.MostRecentHopCount)));
                }
                catch (Exception e)
                {
                    RegisterCommand?.Invoke(e);
                }
            });
            Timer previous = null;
            schedules.AddOrUpdate(schedule.CollectorID, timer, (id, old) =>
            {
                previous = old;
                return timer;
            });
            previous?.Dispose();
            timer.Change(TimeSpan.FromTicks(delayTicks), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Stops every generator in use.
        /// </summary>
        public void CloseOutline()
        {
            lock (generators)
            {
                foreach (IPacketGenerator generator in generators)
                {
                    generator.OnPacketResponse -= OnPacketResponse;
                    generator.Stop();
                }
                generators.Clear();
            }
        }

        private void OnPacketResponse(object sender, PacketInformation info)
        {
            if (truncatedTraces.TryGetValue((info.CollectorID, info.TraceDateTime), out ushort hop) && !info.IsTargetProbe && info.Hop > hop)
            {
                return;
            }
            if (collectors.TryGetValue(info.CollectorID, out Action<PacketInformation> onResponse))
            {
                onResponse(info);
            }
        }
    }
}
