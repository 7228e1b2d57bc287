using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.ImportExport;

namespace CoreLib
{
    /// <summary>
    /// Writes a collector's session as a recording (.pp2) in the layout ActionToken reads back:
    /// header, then zlib-compressed metadata, CRC, route table, sample times, host latency series,
    /// comments and latency fractions.
    /// </summary>
    internal static class PP2Exporter
    {
        private const string FileVersion = "4.10";

        /// <summary>
        /// Exports the newest maxSampleCount finished sample sets inside range (every one when
        /// range is null or unset). machineInfo, when given, binds the file to that machine through
        /// the CRC; platform, os and build are kept in the metadata.
        /// </summary>
        internal static void RegisterCommand(Collector queue, Stream output, string machineInfo, ExportPlatform platform, string os, string build, int maxSampleCount, FocusRange range)
        {
            bool ranged = range != null && !range.IncreaseConnection();
            if (ranged)
            {
                // Stored samples of the range are loaded into memory before they are read.
                queue.EnsureSampleRangeLoaded(new DateTime(range.Start, DateTimeKind.Utc), new DateTime(range.End, DateTimeKind.Utc), 0, maxSampleCount);
            }

            List<ComponentTree> samples;
            List<CommentToken> comments;
            lock (queue.Entities)
            {
                samples = queue.Entities.SampleSets.QuoteVector
                    .Where(s => s != null && s.IsComplete && s.RegisterCommand != null && (!ranged || range.InsertToolbar(s.TraceDatime.Ticks)))
                    .ToList();
                if (maxSampleCount >= 0 && samples.Count > maxSampleCount)
                {
                    samples = samples.Skip(samples.Count - maxSampleCount).ToList();
                }
                comments = queue.Entities.Comments.SaveFunction(c => !c.Deleted).OrderBy(c => c.Date).ToList();
            }

            Host target = queue.Hosts.TargetHost;
            string targetIP = target?.IPAddress?.ToString() ?? string.Empty;
            string targetName = queue.OriginalTarget ?? target?.HostName ?? string.Empty;

            // Host table: every host on a route of an exported sample, in order of first use.
            var hostIndex = new Dictionary<Host, int>();
            var hosts = new List<StoreInfo>();
            var hostSites = new List<Host>();
            var routes = new List<BookmarkToken>();
            for (int i = 0; i < samples.Count; i++)
            {
                RegistryTree route = samples[i].RegisterCommand;
                BookmarkToken last = routes.LastOrDefault();
                if (last == null || samples[last.SampleStart].RegisterCommand != route)
                {
                    last = new BookmarkToken
                    {
                        HopCount = route.Hosts.Count,
                        SampleStart = i,
                        HostIndexes = route.Hosts.Values.Select(h => IndexOf(h ?? queue.Hosts.EmptyHost, hostIndex, hosts, hostSites)).ToArray()
                    };
                    routes.Add(last);
                }
                last.SampleEnd = i + 1;
            }

            // One latency series per host, from the first to the last sample it is on a route of.
            var fractions = hosts.Select(h => new List<short>()).ToList();
            for (int i = 0; i < samples.Count; i++)
            {
                ComponentTree sample = samples[i];
                bool startMarked = !sample.IsStartTrace || i == 0;
                foreach (KeyValuePair<ushort, Host> hop in sample.RegisterCommand.Hosts)
                {
                    int index = hostIndex[hop.Value ?? queue.Hosts.EmptyHost];
                    StoreInfo host = hosts[index];
                    if (host.Latencies == null)
                    {
                        host.StartOffset = i;
                        host.Latencies = new List<short>();
                    }
                    // Samples between this host's routes keep the lost marker.
                    host.RegisterCommand(i, MarkerOf(LatencyStatCalculator.avv));
                    while (fractions[index].Count < host.Latencies.Count)
                    {
                        fractions[index].Add(0);
                    }
                    if (host.Latencies.Count + host.StartOffset > i)
                    {
                        // A host already written for this sample (it sits at two hops).
                        continue;
                    }
                    short whole;
                    short fraction = 0;
                    float latency;
                    if (!startMarked)
                    {
                        // A start trace after the first sample is carried by the marker on its
                        // first hop, which then records no latency.
                        whole = MarkerOf(LatencyStatCalculator.categoryEnabled);
                        startMarked = true;
                    }
                    else if (sample.HostLatencies.TryGetValue(hop.Key, out latency) && latency >= 0)
                    {
                        whole = (short)Math.Min(Math.Floor(latency), short.MaxValue);
                        fraction = (short)Math.Min(Math.Round((latency - whole) * 10000f), 9999f);
                    }
                    else
                    {
                        whole = sample.HostLatencies.TryGetValue(hop.Key, out latency) ? MarkerOf(latency) : MarkerOf(LatencyStatCalculator.avv);
                    }
                    host.Latencies.Add(whole);
                    host.SampleCount++;
                    fractions[index].Add(fraction);
                }
            }
            for (int j = 0; j < hosts.Count; j++)
            {
                hosts[j].Latencies = hosts[j].Latencies ?? new List<short>();
                hosts[j].LatencyFractions = fractions[j];
            }

            var metadata = JObject.FromObject(new ContextService
            {
                TargetIP = targetIP,
                TargetName = targetName,
                TimeOffset = 0,
                LatencyFractions = true,
                HostsCustomValues = hostSites.Select(h => h.DisconnectCondition() ? h.SaveFunction() : null).ToList()
            });
            metadata["Platform"] = platform.ToString();
            metadata["OS"] = os;
            metadata["Build"] = build;

            var writer = new BinaryWriter(output, Encoding.UTF8, true);
            WriteString(writer, FileVersion);
            // Bit 0: everything after the target name is zlib-compressed.
            writer.Write((byte)1);
            WriteString(writer, targetIP);
            WriteString(writer, targetName);
            writer.Flush();

            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
            using (var body = new BinaryWriter(zlib, Encoding.UTF8, true))
            {
                WriteString(body, metadata.ToString(Formatting.None));
                // The 4.10 layout also carries the time offset on its own; times are written in UTC.
                body.Write((short)0);
                body.Write(string.IsNullOrEmpty(machineInfo) ? 0u : ToolbarContext.IncreaseConnection(Encoding.UTF8.GetBytes(machineInfo)));

                body.Write(hosts.Count);
                body.Write(routes.Count);
                foreach (BookmarkToken route in routes)
                {
                    body.Write(route.HopCount);
                    body.Write(route.SampleStart);
                    body.Write(route.SampleEnd);
                    foreach (int index in route.HostIndexes)
                    {
                        body.Write(index);
                    }
                }

                body.Write(samples.Count);
                // Slot 0 is the start before the first sample: one interval earlier, or 0 when
                // there is nothing to go by.
                ComponentTree first = samples.FirstOrDefault();
                body.Write(first == null || first.TraceInterval <= TimeSpan.Zero ? 0d : (first.TraceDatime - first.TraceInterval).ToOADate());
                foreach (ComponentTree sample in samples)
                {
                    body.Write(sample.TraceDatime.ToOADate());
                }

                foreach (StoreInfo host in hosts)
                {
                    WriteString(body, host.IPAddress);
                    WriteString(body, host.HostName);
                    WriteString(body, host.UniqueID ?? string.Empty);
                    body.Write(host.SampleCount);
                    body.Write(host.StartOffset);
                    foreach (short latency in host.Latencies)
                    {
                        body.Write(latency);
                    }
                }

                var written = comments
                    .Select(c => new PartitionToken { Comment = c.Contents ?? string.Empty, SampleNum = SampleIndexAt(samples, c.Date) })
                    .Where(c => c.SampleNum >= 0)
                    .ToList();
                body.Write(written.Count);
                foreach (PartitionToken comment in written)
                {
                    WriteString(body, comment.Comment);
                    body.Write(comment.SampleNum);
                    body.Write(comment.HostNum);
                }

                foreach (StoreInfo host in hosts)
                {
                    foreach (short fraction in host.LatencyFractions)
                    {
                        body.Write(fraction);
                    }
                }
            }
        }

        private static int IndexOf(Host site, Dictionary<Host, int> hostIndex, List<StoreInfo> hosts, List<Host> hostSites)
        {
            if (!hostIndex.TryGetValue(site, out int index))
            {
                index = hosts.Count;
                hostIndex[site] = index;
                hostSites.Add(site);
                hosts.Add(new StoreInfo
                {
                    HostID = index,
                    IPAddress = site.IPAddress?.ToString() ?? string.Empty,
                    HostName = site.HostName ?? string.Empty,
                    UniqueID = string.Empty
                });
            }
            return index;
        }

        /// <summary>
        /// The stored form of a marker latency (-1 lost … -5), the inverse of the reader's decoding.
        /// </summary>
        private static short MarkerOf(float marker)
        {
            int offset = (int)(marker - LatencyStatCalculator.reasonEnabled);
            return offset >= 0 && offset <= 4 ? (short)(-offset - 1) : (short)-1;
        }

        /// <summary>
        /// Index of the last sample at or before the time, or -1 when the time is before them all.
        /// </summary>
        private static int SampleIndexAt(List<ComponentTree> samples, DateTime time)
        {
            int index = -1;
            for (int i = 0; i < samples.Count && samples[i].TraceDatime <= time; i++)
            {
                index = i;
            }
            return index;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
