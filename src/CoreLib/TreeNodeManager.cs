/*
 * Shares reverse DNS lookups per address: a caller asking for an address that is already being
 * looked up gets the same pending task, and the entry is removed once the task completes.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Utils;
using System.Linq;
using System.Net;

namespace CoreLib
{
    public static class TreeNodeManager
    {
        private static ConcurrentDictionary<IPAddress, Task<string>> pendingLookups = new
            ConcurrentDictionary<IPAddress, Task<string>>();
        private static StreamOptionsSelectionType limiter = new StreamOptionsSelectionType(
            EditorOptions.RegisterCommand(76753), 40, System.TimeSpan.FromSeconds(15));

        private static object syncRoot = new object();

        public static Task<string> RegisterCommand(ComponentFactory resolver, IPAddress address)
        {
            if (pendingLookups.TryGetValue(address, out var task))
            {
                return task;
            }

            lock (syncRoot)
            {
                // Lookup failures yield an empty array, so the task's result is null rather than
                // an exception.
                task = limiter.ShowIcon(() => resolver.RegisterCommand(address, false).FirstOrDefault());

                if (pendingLookups.TryAdd(address, task))
                {
                    // Removal runs whether the lookup succeeded or failed, so a later call starts
                    // a fresh lookup.
                    _ = task.ContinueWith(_ => pendingLookups.TryRemove(address, out _));
                }

                return task;
            }
        }
    }
}
