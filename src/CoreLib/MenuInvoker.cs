/*
 * Rewrites a Uri into a new address, but only when its scheme, the tv flag and its host all match
 * configured values. The prefix is built from four instance fields and lowercased, the host may be
 * rewritten using the static lockCache, and the result is rebuilt from scheme, host, prefix, path
 * and query. Any input that fails a check yields MenuQueue.reasonEnabled instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public class MenuInvoker
    {
        public string reasonEnabled;
        public string previousAddress;
        public string dataMap;
        public string categoryEnabled;

        public List<string> tt = new List<string>();
        public static string lockCache;

        public MenuInvoker()
        {
            dataMap = EditorOptions.RegisterCommand(7525);

            tu.Add(EditorOptions.RegisterCommand(7532));
            tu.Add(EditorOptions.RegisterCommand(7571));
            tu.Add(EditorOptions.RegisterCommand(7602));
        }

        /// <summary>
        /// Field initializers run before the constructor body, so tu already exists when the
        /// constructor adds its three host strings.
        /// </summary>
        public List<string> tu = new List<string>();
        public bool tv = true;

        /// <summary>
        /// The parameter shadows the reasonEnabled field, so the field is reached only as
        /// this.reasonEnabled in the format call. A null argument throws on the Scheme access.
        /// </summary>
        public Uri RegisterCommand(Uri reasonEnabled)
        {
            // This default is returned unchanged whenever any of the three nested checks fails.
            var wohooUrl = MenuQueue.reasonEnabled;

            if (reasonEnabled.Scheme.StartsWith(EditorOptions.RegisterCommand(2203)))
            {
                if (tv)
                {
                    // Only hosts listed in tu, which the constructor seeds, are rewritten;
                    // List.Contains compares the strings exactly.
                    if (tu.Contains(reasonEnabled.Host))
                    {
                        var prefix = string.Format(EditorOptions.RegisterCommand(7474), dataMap, previousAddress
                            , categoryEnabled, this.reasonEnabled).ToLower();

                        var host = reasonEnabled.Host;

                        if (!string.IsNullOrEmpty(lockCache))
                        {
                            if (reasonEnabled.Host.StartsWith(EditorOptions.RegisterCommand(7509)))
                            {
                                // The first four characters of the original host are dropped
                                // before the rest is combined with lockCache.
                                host = GroupManager.RegisterCommand(lockCache, EditorOptions.RegisterCommand(752), reasonEnabled.Host.Substring(4));
                            }
                        }

                        var path = reasonEnabled.AbsolutePath;
                        var relative = BitmapQueue.RegisterCommand(prefix, path); 

                        if (!string.IsNullOrEmpty(reasonEnabled.Query))
                        {
                            // An empty query adds nothing; otherwise the query is joined after the
                            // path.
                            relative = BitmapQueue.RegisterCommand(relative, reasonEnabled.Query); 
                        }
                        wohooUrl = new Uri(
                            new Uri(
                                GroupManager.RegisterCommand(reasonEnabled.Scheme, EditorOptions.RegisterCommand(7518), host)
                            ), relative);
                    }
                }
            }

            return wohooUrl;
        }
    }
}
