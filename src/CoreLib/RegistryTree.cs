using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CoreLib
{
    /// <summary>
    /// Sorted map kept in key order (base of the time-sorted sample sets); PublishImage are the
    /// keys and QuoteVector the values, both indexable in that order.
    /// </summary>
    public class PluginStream<TKey, TValue> : SortedList<TKey, TValue>
    {
        public IList<TKey> PublishImage => Keys;

        public IList<TValue> QuoteVector => Values;

        /// <summary>
        /// Adds the pair; when the key is taken, onDuplicate gets the key and value instead and the
        /// result is false.
        /// </summary>
        public bool FreeFunction(TKey key, TValue value, Action<TKey, TValue> onDuplicate)
        {
            lock (this)
            {
                if (!ContainsKey(key))
                {
                    Add(key, value);
                    return true;
                }
            }
            onDuplicate?.Invoke(key, value);
            return false;
        }

        /// <summary>
        /// Removes count entries from index on.
        /// </summary>
        public void ClosePciture(int index, int count)
        {
            lock (this)
            {
                for (int i = Math.Min(count, Count - index); i > 0; i--)
                {
                    RemoveAt(index);
                }
            }
        }
    }

    /// <summary>
    /// Latency (ms) per hop number of one trace.
    /// </summary>
    public class ActionSite : SortedList<ushort, float>
    {
        public static ActionSite RegisterCommand(RouteHosts hosts)
        {
            return new ActionSite();
        }

        public void IncreaseConnection(ushort hop, float latency)
        {
            this[hop] = latency;
        }

        /// <summary>
        /// Drops the latencies of hops the route no longer has.
        /// </summary>
        public void ShowIcon(RouteHosts hosts)
        {
            lock (this)
            {
                foreach (ushort hop in Keys.Where(h => !hosts.HasHostAtHop(h)).ToList())
                {
                    Remove(hop);
                }
            }
        }
    }

    /// <summary>
    /// The hosts of one route by hop number.
    /// </summary>
    public class RouteHosts : SortedList<ushort, Host>
    {
        public RouteHosts()
        {
        }

        public RouteHosts(IDictionary<ushort, Host> hosts) : base(hosts)
        {
        }

        public ushort LastHopNumber => Count == 0 ? (ushort)0 : Keys[Count - 1];

        public Host LastHost => Count == 0 ? null : Values[Count - 1];

        /// <summary>
        /// Hosts that answered (not the empty host).
        /// </summary>
        public int ResponsiveHosts => Values.Count(h => h != null && !h.IsSpecialEmptyHost);

        public bool HasHostAtHop(ushort hop)
        {
            return ContainsKey(hop);
        }

        public bool TryGetHost(ushort hop, out Host host)
        {
            return TryGetValue(hop, out host);
        }

        public bool TryGetHopNumber(Host host, out ushort hop)
        {
            int index = IndexOfValue(host);
            hop = index < 0 ? (ushort)0 : Keys[index];
            return index >= 0;
        }

        public void Set(ushort hop, Host host)
        {
            this[hop] = host;
        }

        public void RemoveHostsNotAtHop(Host host, ushort hop)
        {
            foreach (ushort other in Keys.Where(k => k != hop && this[k] == host).ToList())
            {
                Remove(other);
            }
        }

        public void ShortenToHop(ushort hop)
        {
            foreach (ushort other in Keys.Where(k => k > hop).ToList())
            {
                Remove(other);
            }
        }

        public RouteHosts Copy()
        {
            return new RouteHosts(this);
        }

        public int[] GetHostIDs()
        {
            return Values.Select(h => h.HostID).ToArray();
        }

        public Host[] GetHosts()
        {
            return Values.ToArray();
        }

        public bool HasSameHosts(RouteHosts other)
        {
            return other != null && Keys.SequenceEqual(other.Keys) && Values.SequenceEqual(other.Values);
        }

        /// <summary>
        /// True when no hop holds two different answering hosts in the two routes.
        /// </summary>
        public bool Matches(RouteHosts other)
        {
            foreach (KeyValuePair<ushort, Host> kvp in other)
            {
                if (kvp.Value == null || kvp.Value.IsSpecialEmptyHost)
                {
                    continue;
                }
                if (TryGetValue(kvp.Key, out Host mine) && mine != null && !mine.IsSpecialEmptyHost && !mine.QuoteForm(kvp.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A host seen at more than one hop keeps only its last hop.
        /// </summary>
        public void FixDuplicateOrdering()
        {
            foreach (IGrouping<Host, ushort> hops in Keys.GroupBy(k => this[k]).Where(g => g.Key != null && !g.Key.IsSpecialEmptyHost && g.Count() > 1).ToList())
            {
                foreach (ushort hop in hops.Take(hops.Count() - 1))
                {
                    Remove(hop);
                }
            }
        }
    }

    /// <summary>
    /// One route: its hosts by hop, its ids and how many traces point at it (RegisterCommand).
    /// </summary>
    public class RegistryTree
    {
        public RegistryTree()
        {
            Hosts = new RouteHosts();
        }

        public RegistryTree(Host[] hosts) : this()
        {
            // Slot i is hop i + 1 (hop 0 is never a host).
            for (int i = 0; i < hosts.Length; i++)
            {
                if (hosts[i] != null)
                {
                    Hosts[(ushort)(i + 1)] = hosts[i];
                }
            }
        }

        public RegistryTree(RouteHosts hosts)
        {
            Hosts = hosts;
        }

        public RouteHosts Hosts { get; private set; }

        public long RouteID { get; set; }

        public long DbID { get; set; }

        public bool IsComplete { get; set; }

        public int RegisterCommand { get; set; }

        /// <summary>
        /// The hop of the host with the ID on this route.
        /// </summary>
        public bool QuoteForm(int hostID, out ushort hop)
        {
            foreach (KeyValuePair<ushort, Host> entry in Hosts)
            {
                if (entry.Value != null && entry.Value.HostID == hostID)
                {
                    hop = entry.Key;
                    return true;
                }
            }
            hop = 0;
            return false;
        }

        /// <summary>
        /// A new, not yet complete route with a copy of the given route's hosts.
        /// </summary>
        public static RegistryTree IncreaseConnection(RegistryTree route)
        {
            return new RegistryTree(route.Hosts.Copy());
        }
    }

    /// <summary>
    /// The host table of one collector: target, the empty host (ID 0) of silent hops and every
    /// host seen, by ID.
    /// </summary>
    public class Hosts
    {
        private readonly Dictionary<int, Host> byID = new Dictionary<int, Host>();
        private int lastHostID = 1;

        public Hosts()
        {
            EmptyHost = new Host(0, Seldevel.Model.BasicHost.UnknownHostName, IPAddress.None);
            byID[0] = EmptyHost;
        }

        public Host TargetHost { get; private set; }

        /// <summary>
        /// Hosts seen (the empty host not counted).
        /// </summary>
        public int Count
        {
            get
            {
                lock (byID)
                {
                    return byID.Count - 1;
                }
            }
        }

        public Host EmptyHost { get; private set; }

        public event Action<Host> HostAdded;

        /// <summary>
        /// A host's name came back from the name lookup.
        /// </summary>
        public event Action<Host> HostNameResolved;

        public void SetTargetHost(Host host)
        {
            TargetHost = host;
        }

        public Host GetHostByHostID(int hostID)
        {
            lock (byID)
            {
                return byID.TryGetValue(hostID, out Host host) ? host : null;
            }
        }

        public Host[] GetHosts()
        {
            lock (byID)
            {
                return byID.Values.ToArray();
            }
        }

        public List<Host> GetHostsCopy()
        {
            return GetHosts().ToList();
        }

        /// <summary>
        /// The stored IDs of the hosts (0 for hosts not stored yet).
        /// </summary>
        public List<int> GetHostDbIDs()
        {
            return GetHosts().Select(h => h.DbID).ToList();
        }

        public void AddHostWithKnownID(Host host)
        {
            lock (byID)
            {
                byID[host.HostID] = host;
                lastHostID = Math.Max(lastHostID, host.HostID);
            }
            HostAdded?.Invoke(host);
        }

        /// <summary>
        /// The known host for the address (one of candidates first), else a new one with the next
        /// ID; a new host without a name gets it from the resolvers (when given) in the background.
        /// </summary>
        public Host GetOrAddHost(ComponentFactory resolvers, string hostName, IPAddress address, string alias, IEnumerable<Host> candidates)
        {
            Host host;
            lock (byID)
            {
                host = candidates?.FirstOrDefault(h => h != null && h.QuoteForm(address))
                    ?? byID.Values.FirstOrDefault(h => h.HostID > 0 && h.QuoteForm(address));
                if (host != null)
                {
                    return host;
                }
                host = new Host(++lastHostID, hostName, address, alias);
                byID[host.HostID] = host;
            }
            HostAdded?.Invoke(host);
            if (resolvers != null && string.IsNullOrEmpty(hostName))
            {
                ResolveName(resolvers, host);
            }
            return host;
        }

        /// <summary>
        /// Looks the host's name up by its address; a name found replaces the host's.
        /// </summary>
        public void ResolveName(ComponentFactory resolvers, Host host)
        {
            TreeNodeManager.RegisterCommand(resolvers, host.IPAddress).ContinueWith(lookup =>
            {
                if (lookup.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && !string.IsNullOrEmpty(lookup.Result))
                {
                    host.HostName = lookup.Result;
                    HostNameResolved?.Invoke(host);
                }
            });
        }
    }
}
