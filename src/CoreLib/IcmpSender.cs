using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    /// <summary>
    /// The ICMP echo sender the subnet sweep uses (OptionsProvider), over the system's Ping. The
    /// source address and type of service are left to the system.
    /// </summary>
    public sealed class IcmpSender : OptionsProvider
    {
        public async Task<StoreProvider> RegisterCommand(IPAddress target, IPAddress source, byte ttl, byte tos, int timeout, byte[] data, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (Ping sender = new Ping())
            {
                PingReply reply = await sender.SendPingAsync(target, TimeSpan.FromMilliseconds(timeout), data, new PingOptions(ttl, false), cancellationToken);
                if (reply.Status == IPStatus.Success)
                {
                    return new StoreProvider(target, reply.Address, TimeSpan.FromMilliseconds(reply.RoundtripTime), reply.Status.ToString());
                }
                return new StoreProvider(target, reply.Status.ToString());
            }
        }

        public void Dispose()
        {
        }
    }
}
