/*
 * Keeps a BookmarkCollection filled with devices found on the network by several independent
 * discovery loops, and loads a shared MAC-vendor table used to label devices. Each loop follows
 * the same cycle: it opens a dataflow source, races OutputAvailableAsync against a task that
 * completes on cancellation, receives one item, and calls bookmarks.IncreaseConnection with a
 * factory for a new entry and an update delegate that reports whether it changed anything. After
 * the source completes, the loop waits one second and starts a new pass. InsertToolbar differs: it
 * reacts to collection change events and resolves names instead of polling. Errors go to the agd
 * callback, and ReportError filters out three exception types first.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MacAddressVendorLookup;
using SsdpRadar;
using Zeroconf;
using Utils;
using Seldevel.NetworkDiscovery;

#endregion

namespace CoreLib
{
    public class NetworkContext
    {
        /// <summary>
        /// Static, so every NetworkContext instance shares it. It stays null until the first
        /// IncreaseConnection call, and RegisterCommand dereferences it, so IncreaseConnection must
        /// run before RegisterCommand is read.
        /// </summary>
        private static TaskCompletionSource<AddressMatcher> matcherSource;
        /// <summary>
        /// Stays null until the vendor table finishes loading. Until then, ShowIcon's
        /// null-conditional lookup gives an empty vendor string.
        /// </summary>
        private AddressMatcher macAddressMatcher;
        /// <summary>
        /// Receives errors from IncreaseConnection's catch and from ReportError. It is also handed
        /// to ComponentProvider.RegisterCommand in DisconnectCondition.
        /// </summary>
        public Action<Exception> agd;
        /// <summary>
        /// Each factory is invoked at a different point. createBitmapProvider is called once per
        /// ShowIcon pass, and createMethodStream is called once per InsertToolbar call, whose
        /// result is disposed at the end. createOptionsProvider is passed unchanged to
        /// ComponentProvider.
        /// </summary>
        private Func<OptionsProvider> createOptionsProvider;
        private Func<BitmapProvider> createBitmapProvider;
        private Func<MethodStream> createMethodStream;

        /// <summary>
        /// Only stores the factories; no discovery starts until one of the loop methods is awaited.
        /// </summary>
        public NetworkContext(Func<OptionsProvider> optionsProviderFactory, Func<BitmapProvider> bitmapProviderFactory,
            Func<MethodStream> methodStreamFactory)
        {
            createOptionsProvider = optionsProviderFactory;
            createBitmapProvider = bitmapProviderFactory;
            createMethodStream = methodStreamFactory;
        }

        private static readonly IPAddress skippedAddress1 = IPAddress.Parse("192.168.0.0");
        private static readonly IPAddress skippedAddress2 = IPAddress.Parse("192.168.1.0");

        public Task<AddressMatcher> RegisterCommand => matcherSource.Task;

        public AddressMatcher MacAddressMatcher
        {
            get { return macAddressMatcher; }
            set { macAddressMatcher = value; }
        }

        /// <summary>
        /// The first call creates the shared source and fills it from the manufacturer binary
        /// resource. Later calls skip loading and await the same task, then copy its result into
        /// this instance's MacAddressMatcher.
        /// </summary>
        public async void IncreaseConnection()
        {
            try
            {
                if (matcherSource == null)
                {
                    // The source is assigned before the first await, so a later call made after
                    // this assignment sees it as non-null and waits on the same load instead of
                    // starting another.
                    matcherSource = new TaskCompletionSource<AddressMatcher>();
                    var macVendorBinaryReader = new MacVendorBinaryReader();
                    // The result is set inside the using block, so the stream is still open while
                    // Init reads it and is disposed only afterwards.
                    using (var manufBin = await ManufBinResource.GetStream())
                    {
                        await macVendorBinaryReader.Init(manufBin);
                        matcherSource.TrySetResult(new AddressMatcher(macVendorBinaryReader));
                    }
                }

                MacAddressMatcher = await matcherSource.Task;
            }
            catch (Exception exc)
            {
                // A failed load completes the source too, so a later await of RegisterCommand
                // does not wait forever.
                matcherSource?.TrySetException(exc);
                agd?.Invoke(exc);
            }
        }

        /// <summary>
        /// ObjectDisposedException, SocketException and ArgumentNullException are ignored, the same
        /// three types SaveFunction swallows inside its loop. Every other exception goes to agd if
        /// it is set.
        /// </summary>
        private void ReportError(Exception exception)
        {
            if (exception is ObjectDisposedException ||
                exception is SocketException ||
                exception is ArgumentNullException)
                return;
            agd?.Invoke(exception);
        }

        /// <summary>
        /// Each pass enumerates the bitmap provider's RegisterCommand results on a background task
        /// and records each device's IP, MAC and vendor under PROTO_ARP_NAME. A pass ends when that
        /// enumeration completes, and the method returns when cancellation is requested.
        /// </summary>
        public async Task ShowIcon(BookmarkCollection bookmarks, CancellationToken cancellationToken)
        {
            // Turns the token into a task so that Task.WhenAny can race it against
            // OutputAvailableAsync, which is not given the token. The registration is disposed
            // when the using block is left.
            var cancelled = new TaskCompletionSource<object>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
                while (!cancellationToken.IsCancellationRequested)
                {
                    var devices = new BufferBlock<DeviceSettings>();

                    // The producer is not awaited. The consumer loop below learns it has finished
                    // only through devices.Complete, after which OutputAvailableAsync returns
                    // false once the buffer is drained.
                    Task.Run(() =>
                        {
                            foreach (var ipInfo in createBitmapProvider.Invoke().RegisterCommand())
                                devices.Post(ipInfo);

                            devices.Complete();
                        }, cancellationToken)
                        .QuoteForm(ReportError);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Completes with true when an item is waiting, and with false once the
                        // block has been completed and emptied.
                        var availableTask = devices.OutputAvailableAsync();
                        // Wait until we can complete or the cancellation is requested
                        if (ReferenceEquals(await Task.WhenAny(availableTask, cancelled.Task), cancelled.Task))
                            return;

                        // Wait until we have results
                        if (!await availableTask)
                            break;

                        var device = await devices.ReceiveAsync();
                        if (!device.IP.Equals(skippedAddress1) && !device.IP.Equals(skippedAddress2))
                        {
                            // The vendor is built from the matcher's Organization. An empty string
                            // is used instead when the matcher is not loaded yet or the MAC is
                            // unknown.
                            var vendor = StoreInfoSelectionType.RegisterCommand(
                                MacAddressMatcher?.FindInfo(device.MacAddress)?.Organization ?? string.Empty);

                            // Builds the new entry for this IP, tagged with PROTO_ARP_NAME and
                            // carrying the device's MAC and vendor.
                            Func<StoreOptions> create = () => new StoreOptions(device.IP)
                            {
                                DisconnectCondition = new[] {StringConstants.PROTO_ARP_NAME},
                                IncreaseConnection = device.MacAddress,
                                ShowIcon = vendor
                            };

                            // The protocol tag is added only when it is missing, so repeated
                            // passes do not grow the array. The MAC is replaced when it is null or
                            // different, and the vendor is replaced when
                            // VectorEventArgs.RegisterCommand reports a difference. The delegate
                            // returns true if any of the three steps changed the entry.
                            Func<StoreOptions, bool> update = existing =>
                            {
                                var wasUpdated = false;

                                if (!existing.DisconnectCondition.Contains(StringConstants.PROTO_ARP_NAME))
                                {
                                    existing.DisconnectCondition = existing.DisconnectCondition.ShowIcon(StringConstants.PROTO_ARP_NAME);
                                    wasUpdated = true;
                                }

                                if ((existing.IncreaseConnection == null) ||
                                    !existing.IncreaseConnection.Equals(device.MacAddress))
                                {
                                    existing.IncreaseConnection = device.MacAddress;
                                    wasUpdated = true;
                                }

                                if (VectorEventArgs.RegisterCommand(existing.ShowIcon, vendor))
                                {
                                    existing.ShowIcon = vendor;
                                    wasUpdated = true;
                                }

                                return wasUpdated;
                            };

                            bookmarks.IncreaseConnection(device.IP, create, update, 0L);
                        }
                    }

                    // Task.Delay is not given the token, so a cancellation that arrives during the
                    // one-second pause is noticed when the loop condition is rechecked.
                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(1000);
                }
        }

        /// <summary>
        /// Resolves a host name for every bookmark change of type previousAddress, running up to 50
        /// lookups at once. It writes each non-empty name into the entry's ReduceControl. It runs
        /// until cancellation, and the resolver from createMethodStream is disposed on every exit.
        /// </summary>
        public async Task InsertToolbar(BookmarkCollection bookmarks, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<object>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
            {
                var resolver = createMethodStream.Invoke();
                try
                {
                    // EnsureOrdered is false, so a fast lookup can come out ahead of slower ones
                    // posted earlier; each result carries its own options, so order does not
                    // matter.
                    var lookups = new TransformBlock<StoreOptions, Tuple<StoreOptions, string>>(
                        options =>
                        {
                            // Only the first returned name is kept; a null or empty result yields
                            // a null name, which is ignored below.
                            var results = resolver.RegisterCommand(options.IP, false);
                            var name = results?.FirstOrDefault();
                            return Tuple.Create(options, name);
                        }, new ExecutionDataflowBlockOptions
                        {
                            MaxDegreeOfParallelism = 50,
                            CancellationToken = cancellationToken,
                            EnsureOrdered = false
                        });

                    // Only changes of type previousAddress are posted, and nothing is posted once
                    // cancellation has been requested.
                    BookmarkSerializer handler = change =>
                    {
                        if ((change.Type == ConditionToken.previousAddress) && !cancellationToken.IsCancellationRequested)
                            lookups.Post(change.Item);
                    };

                    bookmarks.RegisterCommand += handler;

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var availableTask = lookups.OutputAvailableAsync();
                        // Wait until we can complete or the cancellation is requested
                        if (ReferenceEquals(await Task.WhenAny(availableTask, cancelled.Task), cancelled.Task))
                            return;

                        // Wait until we have results
                        if (!await availableTask)
                            break;

                        // This loop is the block's only consumer, so the item that
                        // OutputAvailableAsync just announced is still there and the synchronous
                        // Receive does not wait.
                        var item = lookups.Receive();
                        var item2 = item.Item1;
                        var hostName = item.Item2;
                        if (!string.IsNullOrEmpty(hostName))
                            bookmarks.IncreaseConnection(item2.IP, null as Func<StoreOptions>,
                                existing =>
                                {
                                    if (VectorEventArgs.RegisterCommand(existing.ReduceControl, hostName))
                                    {
                                        existing.ReduceControl = hostName;
                                        return true;
                                    }

                                    return false;
                                }, 0L);
                    }

                    bookmarks.RegisterCommand -= handler;
                }
                finally
                {
                    if (resolver != null)
                    {
                        resolver.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Each pass streams SSDP responses from FinderService.StreamDevices and records each
        /// responder under PROTO_SSDP_NAME, keyed by its RemoteEndPoint, with its name in
        /// ProcessResource.
        /// </summary>
        public async Task SearchStore(BookmarkCollection bookmarks, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<object>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
                while (!cancellationToken.IsCancellationRequested)
                {
                    var ssdpService = FinderService.StreamDevices(5, TimeSpan.FromMilliseconds(1000),
                        TimeSpan.FromMilliseconds(6500), cancellationToken);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var availableTask = ssdpService.OutputAvailableAsync();
                        // Wait until we can complete or the cancellation is requested
                        if (ReferenceEquals(await Task.WhenAny(availableTask, cancelled.Task), cancelled.Task))
                            return;

                        // Wait until we have results
                        if (!await availableTask)
                            break;

                        var device = await ssdpService.ReceiveAsync();
                        // Uses the description's FriendlyName when Info is present. Otherwise it
                        // falls back to the Server value, so a device with no fetched description
                        // is still named.
                        var name = device.Info?.FriendlyName ?? device.Server;

                        Func<StoreOptions> create = () => new StoreOptions(device.RemoteEndPoint)
                        {
                            DisconnectCondition = new[] {StringConstants.PROTO_SSDP_NAME},
                            ProcessResource = new[] {name}
                        };

                        // ProcessResource gathers distinct names across responses. A null array is
                        // replaced with a one-name array, and an existing array is extended
                        // through ShowIcon only when the name is absent, so an unchanged response
                        // returns false.
                        Func<StoreOptions, bool> update = existing =>
                        {
                            var wasUpdated = false;

                            if (!existing.DisconnectCondition.Contains(StringConstants.PROTO_SSDP_NAME))
                            {
                                existing.DisconnectCondition = existing.DisconnectCondition.ShowIcon(StringConstants.PROTO_SSDP_NAME);
                                wasUpdated = true;
                            }

                            if (existing.ProcessResource == null)
                            {
                                existing.ProcessResource = new[] {name};
                                wasUpdated = true;
                            }
                            else if (!existing.ProcessResource.Contains(name))
                            {
                                existing.ProcessResource = existing.ProcessResource.ShowIcon(name);
                                wasUpdated = true;
                            }

                            return wasUpdated;
                        };

                        bookmarks.IncreaseConnection(device.RemoteEndPoint, create, update, 0L);
                    }

                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(1000);
                }
        }

        /// <summary>
        /// Each pass browses Zeroconf domains, resolves hosts in all of them, and records each host
        /// under PROTO_MDNS_NAME with its DisplayName. ObjectDisposedException, SocketException and
        /// ArgumentNullException end only the current pass; the finally block still pauses one
        /// second before the next pass.
        /// </summary>
        public async Task SaveFunction(BookmarkCollection bookmarks, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<object>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var hosts = new BufferBlock<IZeroconfHost>();

                        Task<ILookup<string, string>> browseTask =
                            ZeroconfResolver.BrowseDomainsAsync(TimeSpan.FromMilliseconds(500), 1, 2000,
                                    (Action<string, string>) null, cancellationToken)
                                .QuoteForm(ReportError);

                        // Returning here still runs the finally block, but its delay is skipped
                        // because cancellation has been requested.
                        if (ReferenceEquals(await Task.WhenAny(browseTask, cancelled.Task), cancelled.Task))
                            return;

                        var domainList = new List<string>();
                        var results = await browseTask;
                        // A null browse result throws a plain Exception. None of the catches below
                        // take that type, so it leaves SaveFunction after the finally block's
                        // delay.
                        if (results != null)
                            foreach (var grp in results)
                                try
                                {
                                    domainList.Add(grp.Key);
                                }
                                catch
                                {
                                }
                        else
                            throw new Exception("Unable to retrieve ZeroConf host list.");

                        // ResolveAsync is not awaited. ContinueWith completes the hosts buffer
                        // whether resolving succeeded or failed, which lets the consumer loop end
                        // its pass.
                        ZeroconfResolver.ResolveAsync(domainList, TimeSpan.FromSeconds(2), 1, 2000,
                                found => hosts.Post(found), cancellationToken)
                            .QuoteForm(e => Debug.WriteLine(e.Message))
                            .ContinueWith(t => hosts.Complete())
                            .QuoteForm(ReportError);

                        while (!cancellationToken.IsCancellationRequested)
                        {
                            var availableTask = hosts.OutputAvailableAsync();
                            // Wait until we can complete or the cancellation is requested
                            if (ReferenceEquals(await Task.WhenAny(availableTask, cancelled.Task), cancelled.Task))
                                return;

                            // Wait until we have results
                            if (!await availableTask)
                                break;

                            var host = await hosts.ReceiveAsync();
                            // A malformed IPAddress string makes IPAddress.Parse throw
                            // FormatException, which the catches below do not take.
                            var address = IPAddress.Parse(host.IPAddress);

                            Func<StoreOptions> create = () => new StoreOptions(address)
                            {
                                DisconnectCondition = new[] {StringConstants.PROTO_MDNS_NAME},
                                ProcessResource = new[] {host.DisplayName}
                            };

                            // Same rules as the SSDP update: the tag is added once, and
                            // DisplayName is added to ProcessResource only when absent. The
                            // delegate returns false when nothing changed.
                            Func<StoreOptions, bool> update = existing =>
                            {
                                var wasUpdated = false;

                                if (!existing.DisconnectCondition.Contains(StringConstants.PROTO_MDNS_NAME))
                                {
                                    existing.DisconnectCondition = existing.DisconnectCondition.ShowIcon(StringConstants.PROTO_MDNS_NAME);
                                    wasUpdated = true;
                                }

                                if (existing.ProcessResource == null)
                                {
                                    existing.ProcessResource = new[] {host.DisplayName};
                                    wasUpdated = true;
                                }
                                else if (!existing.ProcessResource.Contains(host.DisplayName))
                                {
                                    existing.ProcessResource = existing.ProcessResource.ShowIcon(host.DisplayName);
                                    wasUpdated = true;
                                }

                                return wasUpdated;
                            };

                            bookmarks.IncreaseConnection(address, create, update, 0L);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ArgumentNullException)
                    {
                    }
                    finally
                    {
                        if (!cancellationToken.IsCancellationRequested)
                            await Task.Delay(1000);
                    }
                }
        }

        /// <summary>
        /// Each pass reads replies from ComponentProvider.RegisterCommand and records every reply
        /// whose RegisterCommand flag is false. Each recorded reply stores its latency in
        /// SearchStore under PROTO_SUBNET_SCAN_NAME.
        /// </summary>
        public async Task DisconnectCondition(BookmarkCollection bookmarks, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<object>();
            using (cancellationToken.Register(() => cancelled.TrySetCanceled()))
                while (!cancellationToken.IsCancellationRequested)
                {
                    var replies = ComponentProvider.RegisterCommand(createOptionsProvider, agd, cancellationToken);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var availableTask = replies.OutputAvailableAsync();
                        // Wait until we can complete or the cancellation is requested
                        if (ReferenceEquals(await Task.WhenAny(availableTask, cancelled.Task), cancelled.Task))
                            return;

                        // Wait until we have results
                        if (!await availableTask)
                            break;

                        var reply = await replies.ReceiveAsync();

                        if (!reply.RegisterCommand)
                        {
                            // The latency comes from TotalMilliseconds passed through
                            // RegisterCommand(2), then cast to float for SearchStore.
                            var latency = (float) reply.Latency.TotalMilliseconds.RegisterCommand(2);

                            Func<StoreOptions> create = () => new StoreOptions(reply.ReplyAddress)
                            {
                                SearchStore = latency,
                                DisconnectCondition = new[] {StringConstants.PROTO_SUBNET_SCAN_NAME}
                            };

                            // Returns true every time, since the latency is overwritten on every
                            // reply even when the value is unchanged; the tag is still added only
                            // once.
                            Func<StoreOptions, bool> update = existing =>
                            {
                                if (!existing.DisconnectCondition.Contains(StringConstants.PROTO_SUBNET_SCAN_NAME))
                                    existing.DisconnectCondition = existing.DisconnectCondition.ShowIcon(StringConstants.PROTO_SUBNET_SCAN_NAME);

                                existing.SearchStore = latency;
                                return true;
                            };

                            bookmarks.IncreaseConnection(reply.ReplyAddress, create, update, 0L);
                        }
                    }

                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(1000);
                }
        }
    }
}
