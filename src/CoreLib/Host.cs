/*
 * Host keeps a host name, an IP address, two numeric counters and a concurrent string-to-string
 * attribute map. AliasName has no field of its own: it is read and written as the map entry whose
 * key comes from EditorOptions.RegisterCommand(70642). Constructors either parse or take the
 * address, then either store the alias or copy a caller's dictionary into the map. SaveFunction
 * returns the whole map as JSON when DisconnectCondition matches a key, and otherwise returns just
 * the alias. The event accessors swap the handler field without locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net;

using Seldevel.Model;
namespace CoreLib
{
    [Remoting.ConstructClass(Remoting.ConstructType.IntegrityCounter), Remoting.HasSurrogateType(typeof(ToolboxDictionary))]
    public class Host : BasicHost, IHost
    {
        #region Additional properties
        
        private int dbID = 0;
        public int DbID { get { return dbID; } set { dbID = value; } }

        private long updateNumber;
        public long UpdateNumber { get { return updateNumber; } set { updateNumber = value; } }

        /// <summary>
        /// True for any HostID of zero or more; the default -1 convention comes from whatever
        /// assigns HostID.
        /// </summary>
        public bool RegisterCommand { get { return HostID > -1; } }

        public event HostNameChangedEventHandler IncreaseConnection
        {
            add
            {
                // Lock-free add: read the field, build the combined delegate, and publish it only
                // if the field still holds what was read; if another thread changed it meanwhile,
                // CompareExchange returns that newer value and the loop retries from it.
                HostNameChangedEventHandler initialValue = increaseConnection;
                HostNameChangedEventHandler assumedValue;
                do
                {
                    assumedValue = initialValue;
                    HostNameChangedEventHandler newValue = CommandToken.RegisterCommand(Delegate.Combine(assumedValue, value));
                    initialValue = System.Threading.Interlocked.CompareExchange(ref increaseConnection, newValue, assumedValue);
                }
                while (initialValue != assumedValue);
            }
            remove
            {
                HostNameChangedEventHandler initialValue = increaseConnection;
                HostNameChangedEventHandler assumedValue;
                do
                {
                    assumedValue = initialValue;
                    // Same retry loop as add, but built from Delegate.Remove.
                    HostNameChangedEventHandler newValue = CommandToken.RegisterCommand(Delegate.Remove(assumedValue, value));
                    initialValue = System.Threading.Interlocked.CompareExchange(ref increaseConnection, newValue, assumedValue);
                }
                while (initialValue != assumedValue);
            }
        }
        HostNameChangedEventHandler increaseConnection = null;
        #endregion


        /// <summary>
        /// The initializer runs before any constructor body, so the AliasName setter in the
        /// constructors always writes into an existing map.
        /// </summary>
        private ConcurrentDictionary<string, string> attributes = new ConcurrentDictionary<string, string>();


        /// <summary>
        /// Update callback for AddOrUpdate that ignores the old value and returns the stored one,
        /// so an existing key is simply overwritten.
        /// </summary>
        private class ReplacementValue
        {
            public string value;

            internal string Replace(string key, string oldValue)
            {
                return this.value;
            }
        }

        #region Constructor
        public Host(string HostName, IPAddress IPAddress, string Nickname = null)
        {;
            this.HostName = HostName;
            // A null Nickname is stored as an empty string.
            this.AliasName = Nickname == null ? string.Empty : Nickname;
            this.IPAddress = IPAddress;
        }

        public Host(string HostName, string IPAddress, string Nickname = null)
        {
            this.HostName = HostName;
            AliasName = Nickname == null ? string.Empty : Nickname;
            this.IPAddress = System.Net.IPAddress.Parse(IPAddress);
        }

        public Host(string hostName, string address, Dictionary<string, string> dataMap)
        {
            HostName = hostName;
            IPAddress = System.Net.IPAddress.Parse(address);
            // A null or empty dataMap leaves the initial empty map in place, and no alias is set
            // in that case.
            if (dataMap != null)
            {
                if (dataMap.Any())
                {
                    this.attributes = new ConcurrentDictionary<string, string>(dataMap);
                }
            }
        }
        
        public Host(int HostID, string HostName, IPAddress IPAddress, string Nickname = null)
        {
            this.HostID = HostID;
            this.HostName = HostName;
            this.AliasName = Nickname == null ? string.Empty : Nickname;
            this.IPAddress = IPAddress;
        }
        public Host(int HostID, string HostName, IPAddress IPAddress, Dictionary<string, string> dataMap)
        {
            this.HostID = HostID;
            this.HostName = HostName;
            this.IPAddress = IPAddress;
            if (dataMap != null)
            {
                if (dataMap.Any())
                {
                    this.attributes = new ConcurrentDictionary<string, string>(dataMap);
                }
            }
        }
        #endregion
        public override string AliasName { get { return InsertToolbar(EditorOptions.RegisterCommand(70642)); } set { ShowIcon(EditorOptions.RegisterCommand(70642), value); } }

        public bool QuoteForm(Host other)
        {
            // Hands this host's IPAddress and the other host's IPAddress to
            // Utils.ActivitySelectionType.InsertToolbar and returns its result; other must not be
            // null.
            return Utils.ActivitySelectionType.InsertToolbar(IPAddress, other.IPAddress);
        }

        public bool QuoteForm(IPAddress address)
        {
            return Utils.ActivitySelectionType.InsertToolbar(IPAddress, address);
        }
        public void ShowIcon(string key, string value)
        {
            var replacement = new ReplacementValue();
            replacement.value = value;
            // Both the add path and the update path store value; the returned result is not used.
            var result = this.attributes.AddOrUpdate(key, replacement.value, replacement.Replace);
        }

        public string InsertToolbar(string key)
        {
            string result;
            var find = this.attributes.TryGetValue(key, out result);
            // A missing key leaves result null, so callers get an empty string rather than null.
            return result ?? String.Empty;
        }

        private string SearchStore()
        {
            // Newtonsoft serializes the map as a flat JSON object, e.g. {"k":"v"}.
            return JsonConvert.SerializeObject(attributes);
        }

        public string SaveFunction()
        {
            if (DisconnectCondition())
            {
                return SearchStore();
            }
            else
            {
                return AliasName;
            }
        }
        
        public bool DisconnectCondition()
        {
            // Returns false on an empty map; otherwise true as soon as
            // VectorEventArgs.RegisterCommand accepts any key paired with the alias key.
            return attributes.Any(x => VectorEventArgs.RegisterCommand(x.Key, EditorOptions.RegisterCommand(70642)));
        }
    }
}
