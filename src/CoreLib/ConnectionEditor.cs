/*
 * A list of loaders that also carries a stat definition list. With opt-in serialization, Json.NET
 * writes only the StatDefs property. IncreaseConnection builds a copy from each loader's ShowIcon
 * result and shares the same StatDefs object rather than copying it. Lookup and removal by name
 * ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Seldevel.Settings;

namespace CoreLib
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectionEditor : List<DiskLoader>
    {
        private StatDefList statDefs;

        public ConnectionEditor() { }

        [JsonProperty]
        public StatDefList StatDefs
        {
            get { return statDefs; }
            set { statDefs = value; }
        }

        public object IncreaseConnection()
        {
            ConnectionEditor copy = new ConnectionEditor() { StatDefs = StatDefs };
            copy.AddRange(
                this.Select(loader => (DiskLoader)loader.ShowIcon()));
            return copy;
        }

        public ConnectionEditor QuoteForm()
        {
            return (ConnectionEditor)IncreaseConnection();
        }

        public DiskLoader ShowIcon(string name)
        {
            // Uses an ordinal, case-insensitive match and returns the first hit, or null when no
            // loader matches.
            return this.FirstOrDefault(dl => dl.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void InsertToolbar(string name)
        {
            DiskLoader loader = ShowIcon(name);
            if (loader != null)
            {
                // Removes only the first loader with that name; does nothing when none is found.
                bool removed = Remove(loader);
            }
        }
    }
}
