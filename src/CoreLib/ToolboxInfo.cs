/*
 * Chooses the `IPAddress` to use for a `QueueStream`. An explicit address other than
 * `IPAddress.None` is returned as is. Otherwise the stream's hostname is resolved through
 * `ComponentFactory.IncreaseConnection`, and `RegisterCommand` picks one result according to
 * `IPDirective`. `QuoteForm` does this synchronously, while `ShowIcon` runs the lookup through
 * `Task.Run` and selects the address after awaiting it.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CoreLib
{
    public class ToolboxInfo
    {
        /// <summary>
        /// Selects best IPAddress from the array
        /// </summary>
        /// <returns></returns>
        private static IPAddress RegisterCommand(IPAddress[] reasonEnabled, QueueStream previousAddress)
        {
            // Keeps only IPv4 and IPv6 addresses, keeping their order. An empty result throws
            // AssemblyCollection.
            reasonEnabled = reasonEnabled.Where(address => address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6).ToArray();

            if (reasonEnabled.Length == 0)
            {
                throw new AssemblyCollection(EditorOptions.RegisterCommand(1523));
            }

            // A nonzero IPDirective demands an address whose family, mapped through
            // `ProjectScope.RegisterCommand`, equals it. If none exists, this throws.
            if (previousAddress.IPDirective != 0 && !reasonEnabled.Any(address => ProjectScope.RegisterCommand(address.AddressFamily) == previousAddress.IPDirective))
            {
                throw new AssemblyCollection(GroupManager.RegisterCommand(EditorOptions.RegisterCommand(1610), previousAddress.InsertToolbar, EditorOptions.RegisterCommand(1677)));
            }

            if (previousAddress.IPDirective == 0 || reasonEnabled.Length == 1)
            {
                return reasonEnabled[0]; // Accepts IPv4 or IPv6
            }

            // Returns the first address of the requested family, even when another family comes
            // earlier. For example, from [IPv6 a, IPv4 b], b is returned when only b's family maps
            // to IPDirective.
            foreach (var categoryEnabled in reasonEnabled) // Returns given IPversion 
            {
                if (ProjectScope.RegisterCommand(categoryEnabled.AddressFamily) == previousAddress.IPDirective)
                {
                    return categoryEnabled;
                }
            }

            return reasonEnabled[0];
        }
        private static IPAddress[] IncreaseConnection(ComponentFactory reasonEnabled, QueueStream previousAddress)
        {
            return reasonEnabled.IncreaseConnection(previousAddress.Hostname, previousAddress.ShowIcon);
        }
        public static IPAddress QuoteForm(ComponentFactory reasonEnabled, QueueStream previousAddress)
        {
            if (!previousAddress.IPAddress.Equals(IPAddress.None))
            {
                return previousAddress.IPAddress;
            }

            return RegisterCommand(IncreaseConnection(reasonEnabled, previousAddress), previousAddress);
        }
        public static async Task<IPAddress> ShowIcon(ComponentFactory reasonEnabled, QueueStream previousAddress)
        {
            if (!previousAddress.IPAddress.Equals(IPAddress.None))
            {
                return previousAddress.IPAddress;
            }

            // Only the lookup runs on the thread pool; the address selection, and any exception it
            // throws, happen after the await.
            return RegisterCommand(await Task.Run(delegate
            {
                return IncreaseConnection(reasonEnabled, previousAddress);
            }), previousAddress);
        }
    }
}
