// Replaces the Zeroconf package (not served): mDNS browse of service types and resolve of the hosts
// that offer them, handed on to Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
	/// <summary>One device found by mDNS: the name it gives its service and its address.</summary>
	public interface IZeroconfHost
	{
		string DisplayName { get; }
		string IPAddress { get; }
	}

	public static class ZeroconfResolver
	{
		/// <summary>DNS-SD meta query: every responder answers with the service types it offers.</summary>
		private const string AllServiceTypes = "_services._dns-sd._udp.local";

		private sealed class ZeroconfHost : IZeroconfHost
		{
			public string DisplayName { get; set; }
			public string IPAddress { get; set; }
		}

		/// <summary>
		/// Service types offered on the link, each with the addresses of the responders that offer it.
		/// The query is sent again, after retryDelayMilliseconds, up to retries times while nothing answers.
		/// </summary>
		public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime, int retries,
			int retryDelayMilliseconds, Action<string, string> callback, CancellationToken cancellationToken)
		{
			var found = new List<KeyValuePair<string, string>>();
			var meta = new DomainName(AllServiceTypes);
			await Query(new[] {meta}, scanTime, retries, retryDelayMilliseconds, cancellationToken, found, (message, sender) =>
			{
				foreach (var ptr in message.Answers.Concat(message.AdditionalRecords).OfType<PTRRecord>())
				{
					if (!ptr.Name.Equals(meta))
						continue;
					var pair = new KeyValuePair<string, string>(ptr.DomainName.ToString(), sender.ToString());
					if (found.Contains(pair))
						continue;
					found.Add(pair);
					callback?.Invoke(pair.Key, pair.Value);
				}
				return found.Count > 0;
			});
			lock (found)
				return found.ToLookup(pair => pair.Key, pair => pair.Value);
		}

		/// <summary>
		/// Asks for the instances of the given service types and hands each (address, instance name)
		/// on to callback once: as soon as the instance's host address is known from an address record,
		/// else at the end of the scan with the address the answer came from.
		/// </summary>
		public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols,
			TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<IZeroconfHost> callback,
			CancellationToken cancellationToken)
		{
			var services = protocols.Select(p => new DomainName(p)).ToList();
			var senders = new Dictionary<DomainName, IPAddress>();     // instance -> address its answer came from
			var targets = new Dictionary<DomainName, DomainName>();    // instance -> host name from SRV
			var addresses = new Dictionary<DomainName, IPAddress>();   // host name -> address from A/AAAA
			var results = new List<IZeroconfHost>();
			var done = new HashSet<DomainName>();
			if (services.Count == 0)
				return results;

			void Emit(DomainName instance, IPAddress address)
			{
				done.Add(instance);
				var host = new ZeroconfHost {DisplayName = instance.Labels[0], IPAddress = address.ToString()};
				results.Add(host);
				callback?.Invoke(host);
			}

			await Query(services, scanTime, retries, retryDelayMilliseconds, cancellationToken, results, (message, sender) =>
			{
				foreach (var record in message.Answers.Concat(message.AdditionalRecords))
				{
					if (record is PTRRecord ptr && services.Contains(ptr.Name) && !senders.ContainsKey(ptr.DomainName))
						senders[ptr.DomainName] = sender;
					else if (record is SRVRecord srv)
						targets[srv.Name] = srv.Target;
					else if (record is AddressRecord a &&
					         (!addresses.TryGetValue(a.Name, out var known) || known.AddressFamily != AddressFamily.InterNetwork))
						addresses[a.Name] = a.Address;
				}
				foreach (var instance in senders.Keys.Where(i => !done.Contains(i)).ToList())
					if (targets.TryGetValue(instance, out var target) && addresses.TryGetValue(target, out var address))
						Emit(instance, address);
				return senders.Count > 0;
			});
			lock (results)
			{
				foreach (var instance in senders.Keys.Where(i => !done.Contains(i)).ToList())
					Emit(instance, senders[instance]);
				return results;
			}
		}

		/// <summary>
		/// Sends a PTR query for each name, passes every answer to handle for scanTime, and repeats
		/// while handle has not yet reported something found. handle runs on the receive thread, under
		/// a lock of gate.
		/// </summary>
		private static async Task Query(IList<DomainName> names, TimeSpan scanTime, int retries,
			int retryDelayMilliseconds, CancellationToken cancellationToken, object gate, Func<Message, IPAddress, bool> handle)
		{
			var anything = false;
			using (var mdns = new MulticastService())
			{
				mdns.AnswerReceived += (sender, e) =>
				{
					lock (gate)
						if (handle(e.Message, e.RemoteEndPoint.Address))
							anything = true;
				};
				mdns.Start();
				try
				{
					for (var attempt = 0; attempt <= retries; attempt++)
					{
						if (attempt > 0)
							await Task.Delay(retryDelayMilliseconds, cancellationToken);
						foreach (var name in names)
							mdns.SendQuery(name, DnsClass.IN, DnsType.PTR);
						await Task.Delay(scanTime, cancellationToken);
						lock (gate)
							if (anything)
								break;
					}
				}
				finally
				{
					mdns.Stop();
				}
			}
		}
	}
}
