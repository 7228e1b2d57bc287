/*
 * Accumulates per-host latency readings across sample sets and turns them into per-hop arrays for
 * one route. IncreaseConnection feeds each non-negative reading with a positive hop key into the
 * accumulator for that hop's HostID. QuoteForm then reads the accumulators in the route's host
 * order. ShowIcon zeroes every accumulator but keeps the dictionary entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public class PathType
    {
        /// <summary>
        /// Keyed by HostID. Entries are added on a host's first reading and are not removed here.
        /// </summary>
        private readonly Dictionary<int, TreeNodeList> _hosts = new Dictionary<int, TreeNodeList>();

        private void AddHostLatency(int hostID, float latency)
        {
            TreeNodeList host;

            if (!_hosts.TryGetValue(hostID, out host))
            {
                host = new TreeNodeList();
                _hosts[hostID] = host;
            }

            // Readings that LatencyStatCalculator.InsertToolbar accepts count toward the latency sum.
            // Lost or flagged readings count only as losses, and any other reading is dropped.
            if (!LatencyStatCalculator.InsertToolbar(latency))
            {
                host.LatencySPs++;
                host.LatencySum += latency;
            }
            else if (LatencyStatCalculator.IncreaseConnection(latency))
            {
                host.HostLossRLCount++;
            }
            else if (LatencyStatCalculator.SaveFunction(latency))
            {
                host.HostLossRLCount++;
            }
        }

        internal void IncreaseConnection(ComponentTree mapData)
        {
            foreach (var latencyPair in mapData.HostLatencies)
            {
                // The negated comparison also skips NaN, and hop key 0 is ignored.
                if (!(latencyPair.Value >= 0))
                    continue;
                if (latencyPair.Key > 0)
                    AddHostLatency(mapData.RegisterCommand.Hosts[latencyPair.Key].HostID,
                        latencyPair.Value);
            }
        }
        /// <summary>
        /// Returns three arrays with one slot per host in the route's enumeration order. They hold
        /// the average latency, a 1 where an average was computed, and a 1 where the host had only
        /// losses or no accumulator.
        /// </summary>
        internal (float[],short[],short[]) QuoteForm(RegistryTree route)
        {
            var hostCount = route.Hosts.Count();
            //一个经过的节点平均延时用array来保存
            var latencies = ImageInvoker.RegisterCommand(hostCount);
            var lost = ConfigType.RegisterCommand(hostCount);
            var lostRL = ConfigType.RegisterCommand(hostCount);
            var index = 0;
            //计算到每个Hop的平均latency
            //剔除所有经过异常节点的计数
            foreach (var host in route.Hosts)
            {
                TreeNodeList h;
                if (_hosts.TryGetValue(host.Value.HostID, out h))
                {
                    // A host with no readings and no losses, for example after ShowIcon, gets the
                    // fallback value and is not counted.
                    if (h.LatencySPs == 0 && h.HostLossRLCount == 0)
                    {
                        latencies[index] = LatencyStatCalculator.previousAddress;
                    }
                    else if (h.LatencySPs == 0)
                    {
                        lostRL[index]++;
                        latencies[index] = LatencyStatCalculator.avv;
                    }

                    else
                    {
                        lost[index]++;                       
                        // Averages over accepted readings only; losses are not in the divisor.
                        latencies[index] = h.LatencySum / h.LatencySPs;
                    }
                }
                else
                {
                    latencies[index] = LatencyStatCalculator.previousAddress;
                    lostRL[index]++;
                }
                index++;
            }
            return (latencies, lost, lostRL);
        }

        /// <summary>
        /// Resets the accumulators between calculations while keeping the same host entries.
        /// </summary>
        internal void ShowIcon()
        {
            foreach (var host in _hosts)
                host.Value.RegisterCommand();
        }
    }
}
