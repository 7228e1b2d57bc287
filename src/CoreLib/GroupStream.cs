using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;

namespace CoreLib
{
    /// <summary>
    ///     Часть результирующей таблицы результата выполнения трассировки маршрута.
    /// </summary>
    public class GroupStream
    {
        private bool m_PacketsWereRefused;

        /// <summary>
        /// Sentinel meaning no target hop is set. InsertToolbar compares against it, so 65535 can
        /// never be used as a real target hop number.
        /// </summary>
        private const ushort UnlimitedHops = UInt16.MaxValue;
        public static int MinReachableHopsCount = 63;
        public static int reasonEnabled => MinReachableHopsCount;
        private bool m_AddressWasRepeated;
        private PaneAttribute[] m_Results;
        private ushort m_TargetHopNumber = UnlimitedHops;
        /// <summary>
        /// NaN means no response time has been received for the target hop. SearchStore tests for
        /// NaN, so a real reading must never be stored as NaN.
        /// </summary>
        private float m_TargetProbeResult = Single.NaN;
        private bool m_ShowIPs;
        private RegistryTree m_MatchingRoute;
        private ComponentTree m_TraceRoute;
        private bool m_AddedToEntities;
        private bool m_IsRepeatedLookup;

        /// <summary>
        ///     Инициализирует новый экземпляр класса <see cref="GroupStream "/>.
        /// </summary>
        /// <param name="traceRoute"> Задание. </param>
        /// <param name="route"> Маршрут, по которому проходит данный поток. </param>
        /// <param name="maxHops"> Сколько отрезков (хопов) проходит данный поток. </param>
        /// <param name="reverse">if set to <c>true</c> [reverse] DNS lookup will be executed, else nothing will be executed.</param>
        public GroupStream([NotNull] ComponentTree traceRoute, [NotNull] RegistryTree route, ushort maxHops, bool reverse)
        {
            // One slot per hop. ReduceControl starts at index 1 and ProcessResource sizes to
            // extendTo + 1, so the index is the hop number itself.
            m_Results = new PaneAttribute[maxHops];
            m_TraceRoute = traceRoute;
            m_TargetProbeResult = Single.NaN;
            m_MatchingRoute = route;
            m_TargetHopNumber = UnlimitedHops;
            m_IsRepeatedLookup = reverse;
        }

        /// <summary>
        /// Walks from the last slot down and returns the highest index that has a result, passes
        /// the LatencyStatCalculator.QuoteForm check on its time, and does not lie beyond the target hop.
        /// With no target set, the 65535 sentinel lets every index pass. Returns 0 when nothing
        /// qualifies.
        /// </summary>
        public ushort RegisterCommand
        {
            get
            {
                for (var index = TemplateScope.RegisterCommand(m_Results) - 1; index >= 0; index--)
                {
                    if (m_Results[index] == null)
                        continue;
                    if (LatencyStatCalculator.QuoteForm(m_Results[index].cvz))
                        continue;
                    if (index <= m_TargetHopNumber)
                    {
                        return (ushort)index;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [packets were refused].
        /// </summary>
        /// <value><c>true</c> if [packets were refused]; otherwise, <c>false</c>.</value>
        public bool PacketsWereRefused
        {
            get { return m_PacketsWereRefused; }
            set { m_PacketsWereRefused = value; }
        }
        /// <summary>
        /// True only when the result count is exactly one more than MinReachableHopsCount: 64 with
        /// the default of 63. The field is public, static and writable, so changing it affects
        /// every instance.
        /// </summary>
        public bool IncreaseConnection => TemplateScope.RegisterCommand(m_Results) == MinReachableHopsCount + 1;

        /// <summary>
        /// With a target hop and its response time both known, only the slots below the target must
        /// be filled; the target slot itself is not checked. Otherwise every slot must be non-null.
        /// </summary>
        public bool QuoteForm
        {
            get
            {
                if (InsertToolbar && SearchStore)
                {
                    for (ushort i = 0; i < m_TargetHopNumber; i++)
                    {
                        if (m_Results[i] == null)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return m_Results.All(hopAttribute => hopAttribute != null);
            }
        }

        /// <summary>
        /// Количество хопов, на которых был найден этот IP.
        /// </summary>
        /// <param name="ip">Адрес.</param>
        /// <returns>Количество хопов с этим IP.</returns>
        public int ShowIcon(IPAddress ip)
        {
            // Empty slots are skipped, so hops without a reply never match.
            return m_Results.Count(hopAttribute => hopAttribute != null && hopAttribute.reasonEnabled.Equals(ip));
        }

        public bool CreatedNewRoute
        {
            get { return m_AddressWasRepeated; }
            set { m_AddressWasRepeated = value; }
        }

        /// <summary>
        ///     Задан ли целевой хоп.
        /// </summary>
        public bool InsertToolbar => m_TargetHopNumber != UnlimitedHops;

        /// <summary>
        ///     Получено ли время отклика на целевой хоп.
        /// </summary>
        public bool SearchStore => !Single.IsNaN(m_TargetProbeResult);

        /// <summary>
        /// Gets the results.
        /// </summary>
        /// <value>The results.</value>
        public PaneAttribute[] Results
        {
            get { return m_Results; }
            private set { m_Results = value; }
        }

        public ActionSite SaveFunction => Trace.HostLatencies;

        /// <summary>
        /// Gets or sets the target hop number.
        /// </summary>
        /// <value>The target hop number.</value>
        public ushort TargetPositioningHop
        {
            get { return m_TargetHopNumber; }
            set { m_TargetHopNumber = value; }
        }

        /// <summary>
        /// Gets or sets the target probe result.
        /// </summary>
        /// <value>The target probe result.</value>
        public float TargetProbeResult
        {
            get { return m_TargetProbeResult; }
            set { m_TargetProbeResult = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the final destination was reported.
        /// </summary>
        /// <value><c>true</c> if the final destination was reported; otherwise, <c>false</c>.</value>
        public bool ReportedFinalDestination
        {
            get { return m_ShowIPs; }
            set { m_ShowIPs = value; }
        }

        public RegistryTree DisconnectCondition => Trace.RegisterCommand;

        /// <summary>
        /// Gets the route.
        /// </summary>
        /// <value>The route.</value>
        public RegistryTree MatchingRoute
        {
            get { return m_MatchingRoute; }
            set { m_MatchingRoute = value; }
        }

        /// <summary>
        /// Gets the trace route.
        /// </summary>
        /// <value>The trace route.</value>
        public ComponentTree Trace
        {
            get { return m_TraceRoute; }
            private set { m_TraceRoute = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GroupStream "/> is registered.
        /// </summary>
        public bool AddedToEntities
        {
            get { return m_AddedToEntities; }
            set { m_AddedToEntities = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance needs reverse DNS lookup.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance needs reverse DNS lookup; otherwise, <c>false</c>.
        /// </value>
        public bool DoingRouteDiscovery
        {
            get { return m_IsRepeatedLookup; }
            private set { m_IsRepeatedLookup = value; }
        }

        /// <summary>
        /// Увеличивает массив результатов на указанное число хопов.
        /// </summary>
        /// <param name="delta">The delta.</param>
        public void CloneStream(int delta)
        {
            var results = m_Results;
            // The new size is relative to the current length, so a negative delta shrinks the
            // array and drops the last hops. Array.Resize keeps existing entries and fills new
            // slots with null.
            Array.Resize(ref results, TemplateScope.RegisterCommand(m_Results) + delta);
            m_Results = results;
        }

        /// <summary>
        /// Resizes results so that they hold hops up to the specified number.
        /// </summary>
        /// <param name="extendTo">The extend to.</param>
        public void ProcessResource(int extendTo)
        {
            var results = m_Results;
            // The + 1 lets extendTo be used as an index. For example, extendTo 30 gives 31 slots,
            // 0..30.
            Array.Resize(ref results, extendTo + 1);
            m_Results = results;
        }

        public void ReplaceNode()
        {
            SaveFunction.ShowIcon(DisconnectCondition.Hosts);
        }

        public List<Host> ReduceControl(IPAddress ip)
        {
            List<Host> hostsForIP = new List<Host>();
            // Slot 0 is not searched. A hop is added only when its address matches and a host
            // exists at that hop, so the list can be shorter than ShowIcon(ip).
            for (ushort hopNumber = 1; hopNumber < TemplateScope.RegisterCommand(m_Results); hopNumber++)
            {
                if (m_Results[hopNumber] != null && m_Results[hopNumber].reasonEnabled.Equals(ip))
                {
                    if (DisconnectCondition.Hosts.HasHostAtHop(hopNumber))
                    {
                        hostsForIP.Add(DisconnectCondition.Hosts[hopNumber]);
                    }
                }
            }
            return hostsForIP;
        }


        /// <summary>
        /// Информация о хопе.
        /// </summary>
        public class PaneAttribute
        {
            /// <summary>
            ///     IP-адрес узла.
            /// </summary>
            public IPAddress reasonEnabled;

            /// <summary>
            ///     Время отклика в мс.
            /// </summary>
            public float cvz;
        }
    }
}
