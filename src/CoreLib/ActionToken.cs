/*
 * Loads a binary PPT trace file and replays its routes, hosts, latency samples and comments into a
 * Collector session. ReplaceNode creates a private instance for each load, or ProcessResource does
 * so on a worker task, so the fields hold the state of one file. PopulatePptData reads the stream
 * in a fixed order: header, optional deflate-compressed body, metadata, time offset, CRC, host and
 * route counts, routes, sample timestamps, hosts with their latencies, comments and optional
 * latency fractions. Several of these fields are present only for some file versions.
 * ReduceControl then checks the target and the session, registers the hosts, builds one sample
 * object per sample index for each route, and adds routes, samples and comments to the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Net;
using Seldevel.ImportExport;
using Seldevel.Model;
using System.Threading.Tasks;

namespace CoreLib
{
    public class ActionToken
    {
        private MenuSettings _pptHeader;
        private ContextService _pptMetadata;
        private UInt32 _pptCRC;

        /// <summary>
        /// Read before the routes, because RestoreRouteInformation checks every hop index against
        /// it.
        /// </summary>
        private int _pptHostCount;

        private int _pptRouteCount;
        private List<BookmarkToken> _pptRoutes;
        /// <summary>
        /// Number of timestamps that follow the routes; PptSampleTimes ends up with one or two more
        /// entries than this, for the leading time-0 slot.
        /// </summary>
        private int _pptTotalSampleCount;
        private List<DateTime> _pptSampleTimes;
        private List<StoreInfo> _pptHosts;

        private int _pptCommentCount;
        private List<PartitionToken> _pptComments;

        /// <summary>
        /// Private so that instances come only from ReplaceNode, which uses each one for a single
        /// load.
        /// </summary>
        private ActionToken()
        {
        }

        /// <summary>
        /// Returns the PPT file header.
        /// </summary>
        public MenuSettings PptHeader
        {
            get { return _pptHeader; }
            private set { _pptHeader = value; }
        }
        public ContextService PptMetadata { get => _pptMetadata; set => _pptMetadata = value; }
        public uint PptCRC { get => _pptCRC; set => _pptCRC = value; }
        public int PptHostCount { get => _pptHostCount; set => _pptHostCount = value; }
        public int PptRouteCount { get => _pptRouteCount; set => _pptRouteCount = value; }
        public List<BookmarkToken> PptRoutes { get => _pptRoutes; set => _pptRoutes = value; }
        public int PptTotalSampleCount { get => _pptTotalSampleCount; set => _pptTotalSampleCount = value; }
        public List<DateTime> PptSampleTimes { get => _pptSampleTimes; set => _pptSampleTimes = value; }
        public List<StoreInfo> PptHosts { get => _pptHosts; set => _pptHosts = value; }
        public int PptCommentCount { get => _pptCommentCount; set => _pptCommentCount = value; }
        public List<PartitionToken> PptComments { get => _pptComments; set => _pptComments = value; }

        /// <summary>
        /// Replaced by a decompressing reader when the header marks the body as compressed, and
        /// disposed at the end of PopulatePptData.
        /// </summary>
        private BinaryReader PptReader;

        /// <summary>
        /// Reads a route's hop count as a single byte when FileEditor.RegisterCommand accepts the
        /// header version against 2.32, and as a 32-bit integer otherwise.
        /// </summary>
        private int ReadRouteNodes()
        {
            int ret;

            if (FileEditor.RegisterCommand(PptHeader.FileVersion, 2.32m))
            {
                ret = Convert.ToInt32(PptReader.ReadByte());
            }
            else
            {
                ret = PptReader.ReadInt32();
            }

            return ret;
        }

        /// <summary>
        /// Reads HopCount 32-bit host indexes and stores them on the route. Each index must fall in
        /// 0..PptHostCount-1; with 5 hosts, index 5 throws. This keeps the later lookups in
        /// PptHosts in range.
        /// </summary>
        private void RestoreRouteInformation(BookmarkToken route)
        {
            var hostIndexes = new List<int>();

            for (int i = 0; i < route.HopCount; i++)
            {
                int hostIndex = PptReader.ReadInt32();
                if (hostIndex < 0 || hostIndex >= PptHostCount)
                {
                    throw new InvalidDataException("Route references a host index outside the PPT host table");
                }
                hostIndexes.Add(hostIndex);
            }

            route.HostIndexes = hostIndexes.ToArray();
        }

        /// <summary>
        /// Reads two bytes per sample, in chunks of at most 81920 bytes, until the full length is
        /// buffered; a count of 60000 gives 120000 bytes, read as 81920 and then 38080.
        /// </summary>
        private byte[] ReadSampleBytes(int sampleCount)
        {
            // The upper bound keeps sampleCount * 2 from overflowing int.
            if (sampleCount < 0 || sampleCount > int.MaxValue / 2)
            {
                throw new InvalidDataException("Invalid sample count in PPT file");
            }

            int len = sampleCount * 2;
            using (var buffer = new MemoryStream())
            {
                while (buffer.Length < len)
                {
                    var chunk = PptReader.ReadBytes((int)Math.Min(len - buffer.Length, 81920));
                    // ReadBytes returns an empty array at end of stream, so a truncated file ends
                    // in EndOfStreamException instead of an endless loop.
                    if (chunk.Length == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    buffer.Write(chunk, 0, chunk.Length);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads PptRouteCount entries, each a hop count, a first sample and an end sample followed
        /// by the hop indexes; PptHostCount must already be read for the index check.
        /// </summary>
        private void ReadRoutes()
        {
            PptRoutes = new List<BookmarkToken>();

            for (int j = 0; j < PptRouteCount; j++)
            {
                var route = new BookmarkToken();

                route.HopCount = ReadRouteNodes();
                route.SampleStart = PptReader.ReadInt32();
                route.SampleEnd = PptReader.ReadInt32();
                // Negative values would break the hop array and the sample loops in ReduceControl.
                if (route.HopCount < 0 || route.SampleStart < 0 || route.SampleEnd < 0)
                {
                    throw new InvalidDataException("Invalid route entry in PPT file");
                }
                RestoreRouteInformation(route);

                PptRoutes.Add(route);
            }
        }

        /// <summary>
        /// Reads PptHostCount hosts; each host's ID is its position in the file, which is what
        /// route hop indexes refer to.
        /// </summary>
        private void ReadHosts()
        {
            PptHosts = new List<StoreInfo>();

            for (int j = 0; j < PptHostCount; j++)
            {
                var host = new StoreInfo();

                host.HostID = j;
                host.IPAddress = BuilderService.QuoteForm(PptReader);
                host.HostName = BuilderService.QuoteForm(PptReader);

                // The unique ID string is present only when PartitionList.RegisterCommand accepts
                // the version against 4.00.
                if (PartitionList.RegisterCommand(PptHeader.FileVersion, 4.00m))
                {
                    host.UniqueID = BuilderService.QuoteForm(PptReader);
                }

                host.SampleCount = PptReader.ReadInt32(); ;
                // StartOffset is the sample index of this host's first latency; ReduceControl
                // subtracts it to index Latencies.
                host.StartOffset = PptReader.ReadInt32(); ;

                var sampleBytes = ReadSampleBytes(host.SampleCount);
                var latencies = ConfigType.RegisterCommand(host.SampleCount);
                // Copies the raw bytes, two per short and in machine byte order, into the array
                // returned by ConfigType.RegisterCommand.
                Buffer.BlockCopy(sampleBytes, 0, latencies, 0, sampleBytes.Length);
                host.Latencies = new List<short>(latencies);

                PptHosts.Add(host);
            }
        }

        private void ReadComments()
        {
            // Unlike the host and route counts, which are read up front, the comment count sits
            // right before the comments.
            PptCommentCount = PptReader.ReadInt32();
            PptComments = new List<PartitionToken>();

            for (int j = 0; j < PptCommentCount; j++)
            {
                var comment = new PartitionToken();

                comment.Comment = BuilderService.QuoteForm(PptReader);
                comment.SampleNum = PptReader.ReadInt32();
                comment.HostNum = PptReader.ReadInt32();

                PptComments.Add(comment);
            }
        }

        /// <summary>
        /// Reads a second block of two-byte values for each host, in host order, with the same
        /// length as that host's latencies; called only when the metadata flags latency fractions.
        /// </summary>
        private void ReadFractions()
        {
            foreach (StoreInfo host in PptHosts)
            {
                var sampleBytes = ReadSampleBytes(host.SampleCount);
                var latencies = ConfigType.RegisterCommand(host.SampleCount);
                Buffer.BlockCopy(sampleBytes, 0, latencies, 0, sampleBytes.Length);
                host.LatencyFractions = new List<short>(latencies);
            }
        }

        /// <summary>
        /// ipTargetOverride receives the file name from ReduceControl; when it is given, its CRC
        /// must match the one stored in the file.
        /// </summary>
        private void PopulatePptData(Stream stream, string ipTargetOverride)
        {
            var defaultEncoding = Encoding.UTF8;
            PptReader = new BinaryReader(stream, defaultEncoding);

            string targetIP;
            string targetName;
            PptHeader = MenuSettings.RegisterCommand(PptReader, out targetIP, out targetName);

            // Two bytes precede the compressed data and are skipped before the base stream is
            // wrapped in a DeflateStream.
            if (PptHeader.IsCompressed)
            {
                byte[] reserved = PptReader.ReadBytes(2);
            }

            if (PptHeader.IsCompressed)
            {
                PptReader = new BinaryReader(new DeflateStream(PptReader.BaseStream, CompressionMode.Decompress), defaultEncoding);
            }

            // Files that pass the 4.10 check carry their own metadata block; others get metadata
            // built from the target IP and name in the header.
            if (PartitionList.RegisterCommand(PptHeader.FileVersion, 4.10m))
            {
                PptMetadata = ContextService.RegisterCommand(PptReader);
            }
            else
            {
                PptMetadata = new ContextService();
                PptMetadata.TargetIP = targetIP;
                PptMetadata.TargetName = targetName;
            }

            // TimeOffset is read as a 16-bit value when both checks pass. When only the FileEditor
            // 4.01 check passes, it is the local standard UTC offset in minutes, negated, so UTC+2
            // gives -120.
            if (PartitionList.RegisterCommand(PptHeader.FileVersion, 4.01m))
            {
                if (FileEditor.RegisterCommand(PptHeader.FileVersion, 4.10m))
                {
                    PptMetadata.TimeOffset = PptReader.ReadInt16();
                }
            }
            else if (FileEditor.RegisterCommand(PptHeader.FileVersion, 4.01m))
            {
                PptMetadata.TimeOffset = (int)Math.Round(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes * -1);
            }

            bool containsCRC = false;

            // Only files that pass the 4.01 check store a CRC.
            if (PartitionList.RegisterCommand(PptHeader.FileVersion, 4.01m))
            {
                PptCRC = PptReader.ReadUInt32();
                containsCRC = true;
            }

            if (!string.IsNullOrEmpty(ipTargetOverride))
            {
                UInt32 candidateCRC = ToolbarContext.IncreaseConnection(Encoding.UTF8.GetBytes(ipTargetOverride));
                // Fails when a name was given but the file has no CRC, or when a nonzero stored
                // CRC differs from the CRC of the name; a stored CRC of 0 skips the comparison.
                if (!containsCRC || (PptCRC != 0 && candidateCRC != PptCRC))
                {
                    throw new CrcValidationFailedException(containsCRC);
                }
            }

            // Both counts must be set here, because ReadRoutes loops over the route count and
            // validates indexes against the host count.
            PptHostCount = PptReader.ReadInt32();
            PptRouteCount = PptReader.ReadInt32();

            ReadRoutes();

            PptTotalSampleCount = PptReader.ReadInt32();

            //repair legacy bug
            if (PptRoutes.Count > 0 && PptRoutes[PptRoutes.Count - 1].SampleEnd == 0)
            {
                // When the last route ends at sample 0 it is extended to the final sample; for
                // example, 500 samples give SampleEnd 499.
                PptRoutes[PptRoutes.Count - 1].SampleEnd = PptTotalSampleCount - 1;
            }

            // Index 0 holds the time-0 sample, so the timestamp of sample n sits at index n+1.
            // GetTimestampForSampleNumber and the comment loop rely on this shift.
            PptSampleTimes = new List<DateTime>();

            //1st sample (at 0 time) is always included in PPT files
            if (PartitionList.RegisterCommand(PptHeader.FileVersion, 2.31m))
            {
                var timestamp = PptReader.ReadDouble();

                // A stored zero timestamp is kept as DateTime.MinValue, and is replaced further
                // down when enough samples exist.
                if (timestamp == 0)
                {
                    PptSampleTimes.Add(DateTime.MinValue);
                }
                else
                {
                    PptSampleTimes.Add(BuilderService.RegisterCommand(timestamp, PptMetadata.TimeOffset));
                }
            }
            else { PptSampleTimes.Add(DateTime.MinValue); }

            for (int i = 0; i < PptTotalSampleCount; i++)
            {
                PptSampleTimes.Add(BuilderService.RegisterCommand(PptReader.ReadDouble(), PptMetadata.TimeOffset));
            }

            // Hosts, comments and fractions follow all the timestamps in the stream, so these
            // calls must stay in this order.
            ReadHosts();
            ReadComments();

            if (PptMetadata.LatencyFractions == true)
            {
                ReadFractions();
            }

            // If the highest host extent, SampleCount + StartOffset, equals the number of
            // timestamps, another MinValue slot is put in front; hosts reaching 101 with 101
            // timestamps give 102 entries.
            if (containsCRC && PptHosts.Max(r => r.SampleCount + r.StartOffset) == PptSampleTimes.Count)
            {
                PptSampleTimes.Insert(0, DateTime.MinValue);
            }

            //very rare case, but to ensure a sample is present for a time 0 trace
            if (PptSampleTimes[0] == DateTime.MinValue)
            {
                //so we can create reverse lookups
                //the time space between the 2nd and 3rd sample
                if (PptSampleTimes.Count() > 2)
                {
                    // Sample 0 gets a time derived from samples 1 and 2 through AspectResolver and
                    // EmulatorTable; with fewer than three entries it stays DateTime.MinValue.
                    PptSampleTimes[0] = EmulatorTable.RegisterCommand(PptSampleTimes[1], AspectResolver.RegisterCommand(PptSampleTimes[2], PptSampleTimes[1]));
                }
            }

            // Disposing the reader also closes the stream that was passed in, through the
            // DeflateStream when the body is compressed.
            PptReader.Dispose();
        }

        private IPAddress ParseIPSafe(string ip)
        {
            if (ip == null || ip == "0.0.0.0" || ip == "")
            {
                return IPAddress.None;
            }

            return IPAddress.Parse(ip);
        }

        /// <summary>
        /// Returns the time of sample si from the shifted list, and as increment the result of
        /// AspectResolver.RegisterCommand on that time and the previous entry. Past the end of the
        /// list it extrapolates one second per sample: with 10 entries, si 9 gives the last time
        /// plus 1 s and si 10 gives the last time plus 2 s.
        /// </summary>
        private DateTime GetTimestampForSampleNumber(int si, out TimeSpan increment)
        {
            DateTime timestamp;

            var nextSampleNum = si + 1;

            if (nextSampleNum < PptSampleTimes.Count)
            {
                timestamp = PptSampleTimes[si + 1];
                increment = AspectResolver.RegisterCommand(timestamp, PptSampleTimes[si]);
            }
            else
            {
                increment = TimeSpan.FromSeconds(1);

                var mostRecentTimestamp = PptSampleTimes.Last();
                timestamp = mostRecentTimestamp.AddSeconds(increment.TotalSeconds * (nextSampleNum - PptSampleTimes.Count + 1));
            }

            return timestamp;
        }

        /// <summary>
        /// Runs the whole load on the thread pool; exceptions, including cancellation, come back
        /// through the returned task.
        /// </summary>
        public static Task ProcessResource(Collector session, Stream stream, ProgressInfo pInfo, string origFileName,
                                           int lockCache = -1)
        {
            return Task.Run(() =>
            {
                ReplaceNode(session, stream, pInfo, origFileName, lockCache);
            });
        }

        /// <summary>
        /// Creates a fresh instance because the loader keeps per-file state in fields.
        /// </summary>
        public static void ReplaceNode(Collector session, Stream stream, ProgressInfo pInfo, string origFileName,
                                       int lockCache = -1)
        {
            var pptObj = new ActionToken();
            pptObj.ReduceControl(session, stream, pInfo, origFileName, lockCache);
        }

        /// <summary>
        /// origFileName is passed on as the CRC check value; a lockCache of -1 leaves the session's
        /// sample sets untrimmed.
        /// </summary>
        private void ReduceControl(Collector session, Stream stream, ProgressInfo pInfo, string origFileName,
                                   int lockCache = -1)
        {
            PopulatePptData(stream, origFileName);

            IPAddress targetIP;
            // The target must parse as an IP address, so a host name here aborts the replay.
            if (!IPAddress.TryParse(PptMetadata.TargetIP, out targetIP))
            {
                throw new Exception(
                    string.Format("'{0}' is not a valid PPT (IP address or other hostname) identifier, replay aborted", PptMetadata.TargetIP));
            }

            // A session that already has a target must match the file's target.
            if (session?.ReduceControl?.IPAddress != null)
            {
                if (!session.ReduceControl.IPAddress.Equals(targetIP))
                {
                    throw new Exception("Active trace session target IP does not match PPT file target IP, replay aborted");
                }
            }

            var session_ProcCtx = session?.ReduceControl;

            // pInfo must not be null, since its token is read before the session checks.
            var cancelToken = pInfo.CancelTokenSource.Token;
            cancelToken.ThrowIfCancellationRequested();

            if (session == null)
            {
                throw new Exception("null session passed to PPT data loader");
            }

            // Replaying into a session whose ReplaceNode flag is set is refused.
            if (session.ReplaceNode)
            {
                throw new Exception("Tried to apply data to a live trace session");
            }

            if (session.Entities == null)
            {
                throw new Exception("sessionData was null");
            }

            // Each file host is added under ID HostID + 2; the route building below finds
            // non-target hosts by the same offset.
            foreach (var pptHost in this.PptHosts)
            {
                cancelToken.ThrowIfCancellationRequested();

                var hostIP = ParseIPSafe(pptHost.IPAddress);
                bool hostNameUsable;

                // A name that is not empty and is not a valid DNS name or IP counts as usable only
                // when it is the literal ##WAIT## marker. Unusable names are not used as the
                // display string; they are passed to Host as curHostName instead.
                if (System.Uri.CheckHostName(pptHost.HostName) == UriHostNameType.Unknown && pptHost.HostName != "")
                {
                    hostNameUsable = pptHost.HostName == "##WAIT##";
                }
                else
                {
                    hostNameUsable = true;
                }

                string hostName = null;

                if (hostNameUsable)
                {
                    hostName = pptHost.HostName;
                }

                // Falls back to the IP text only when no usable name was set.
                var curHostStr = hostName ?? hostIP.ToString();
                var curHostName = hostNameUsable ? null : pptHost.HostName;

                Host curHost = null;

                // Custom values are looked up by host ID in the metadata list and parsed as a JSON
                // string map; if parsing fails, the host is built as if no values were present.
                var cvString = (PptMetadata?.HostsCustomValues?.ElementAtOrDefault(pptHost.HostID));

                if (!string.IsNullOrEmpty(cvString))
                {
                    try
                    {
                        var customValues = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(cvString);
                        curHost = new Host(pptHost.HostID + 2, curHostStr, hostIP, customValues);
                    }
                    catch
                    {
                        curHost = new Host(pptHost.HostID + 2, curHostStr, hostIP, curHostName);
                    }
                }
                else
                {
                    curHost = new Host(pptHost.HostID + 2, curHostStr, hostIP, curHostName);
                }

                session.Hosts.AddHostWithKnownID(curHost);
            }

            // Uses the session's existing target when its QuoteForm accepts the file's target IP;
            // otherwise GetOrAddHost supplies the target from the metadata name and IP.
            if ((session_ProcCtx != null) && session_ProcCtx.QuoteForm(targetIP))
            {
                session.Hosts.SetTargetHost(session_ProcCtx);
            }
            else
            {
                session.Hosts.SetTargetHost(session.Hosts.GetOrAddHost(session.ProcessResource, PptMetadata.TargetName, targetIP, string.Empty, DialogDesigner.reasonEnabled));
            }

            TimeSpan increment = TimeSpan.Zero;

            float totalSlots = 0;
            float currentSlot = 0;
            float previousProgress = 0;

            // Counts one progress slot per hop per sample, matching the nested loops below; 3 hops
            // over samples 10 to 19 give 30 slots.
            foreach (var route in this.PptRoutes)
            {
                var hops = route.HostIndexes;

                for (int i = 0; i < hops.Length; ++i)
                {
                    for (int sampleIndex = route.SampleStart; sampleIndex < route.SampleEnd; ++sampleIndex)
                    {
                        ++totalSlots;
                    }
                }
            }

            // Routes added in this load, keyed by the hash code of the hop list; a repeated hash
            // takes the replace path instead of adding a new route.
            var routesByHash = new Dictionary<int, RegistryTree>();
            for (int ri = 0; ri < this.PptRoutes.Count; ++ri)
            {
                var inRoute = this.PptRoutes[ri];

                // One sample object per sample index for this route, shared by all of its hops.
                var sampleSet = new PluginStream<int, ComponentTree>();

                var routeHosts = new Host[inRoute.HostIndexes.Length];
                for (int ihi = 0; ihi < inRoute.HostIndexes.Length; ihi++)
                {
                    var curHostIndex = inRoute.HostIndexes[ihi];
                    var curInHost = this.PptHosts[curHostIndex];

                    // A hop whose IP equals the target's IP uses the target host; other hops are
                    // looked up by file index + 2, and a missing host aborts the load.
                    var curFileHost = ParseIPSafe(curInHost.IPAddress).Equals(session.Hosts.TargetHost.IPAddress) ? session.Hosts.TargetHost : session.Hosts.GetHostByHostID(curHostIndex + 2);
                    if (curFileHost == null)
                    {
                        throw new Exception(string.Format("Could not locate host {0} for route {1}", $"{curInHost.HostName} (ID: ({curInHost.IPAddress})", ri));
                    }

                    routeHosts[ihi] = curFileHost;
                }

                var hopInfo = new RegistryTree(routeHosts);

                for (int ihi = 0; ihi < inRoute.HostIndexes.Length; ihi++)
                {
                    var curHostIndex = inRoute.HostIndexes[ihi];
                    var curInHost = this.PptHosts[curHostIndex];

                    for (int curSampleIndex = inRoute.SampleStart; (curSampleIndex < inRoute.SampleEnd) ; curSampleIndex++)
                    {
                        ++currentSlot;
                        // Progress is reported and cancellation is checked only when progress
                        // grows by more than 0.01, so with 1000 slots this happens about every
                        // 11th slot.
                        var nProgress = currentSlot / totalSlots;

                        //if changed by at least 1%
                        if (nProgress - previousProgress > 0.01F)
                        {
                            previousProgress = nProgress;
                            pInfo.UpdateProgress(nProgress * 100, string.Empty);
                        
                            cancelToken.ThrowIfCancellationRequested();
                        }

                        ComponentTree traceSample;

                        if (!sampleSet.TryGetValue(curSampleIndex, out traceSample))
                        {
                            //create it now
                            traceSample =
                                new ComponentTree(hopInfo)
                                {
                                    IsComplete = true
                                };

                            // New samples take their time and interval from the shifted timestamp
                            // list; sample 0 is also marked as a start trace.
                            traceSample.TraceDatime = GetTimestampForSampleNumber(curSampleIndex, out increment);
                            traceSample.TraceInterval = increment;

                            if (curSampleIndex == 0) { traceSample.IsStartTrace = true; }

                            sampleSet.Add(curSampleIndex, traceSample);
                        }

                        // Host latencies begin at StartOffset, so sample 25 of a host with offset
                        // 20 reads Latencies[5]; indexes before the offset or past the end keep
                        // the avv default.
                        int sIndex = (curSampleIndex - curInHost.StartOffset);

                        float hostLatency = LatencyStatCalculator.avv;

                        if (sIndex >= 0 && curInHost.Latencies.Count > sIndex)
                        {
                            // With fractions, the matching fraction value passes through
                            // EditorHelper, FileInvoker with 10000 and TextFileStream, and the
                            // result is added to the SearchStore value.
                            if (PptMetadata.LatencyFractions == true)
                            {
                                hostLatency = BuilderService.SearchStore(curInHost.Latencies[sIndex]) + ((float)TextFileStream.RegisterCommand(FileInvoker.RegisterCommand(EditorHelper.RegisterCommand(curInHost.LatencyFractions[sIndex]), 10000m)));
                            }
                            else
                            {
                                hostLatency = BuilderService.SearchStore(curInHost.Latencies[sIndex]);
                            }
                        }

                        // A categoryEnabled value marks the whole sample as a start trace and
                        // stores no latency for this hop; previousAddress, lockCache and dataMap
                        // values are stored as avv.
                        if (hostLatency == LatencyStatCalculator.categoryEnabled)
                        {
                            traceSample.IsStartTrace = true;
                        }
                        else
                        {
                            if (hostLatency == LatencyStatCalculator.previousAddress ||
                                hostLatency == LatencyStatCalculator.lockCache ||
                                hostLatency == LatencyStatCalculator.dataMap)
                            {
                                hostLatency = LatencyStatCalculator.avv;
                            }

                            // Hops are stored under 1-based numbers.
                            traceSample.HostLatencies.IncreaseConnection((ushort) (ihi + 1), hostLatency);
                        }
                    }
                }

                //now our sampleSet is populated, so we can add it a session

                bool updatesMade;

                // A repeated hash goes through Routes.ReplaceNode, which returns the route to use
                // and reports in updatesMade whether the samples must be repointed to it.
                if (routesByHash.ContainsKey(hopInfo.GetHashCode()))
                {
                    var hopInfoOld = session.Entities.Routes.ReplaceNode(hopInfo, out updatesMade);

                    if (!updatesMade)
                    {
                        routesByHash[hopInfoOld.GetHashCode()] = hopInfoOld;
                    }

                    hopInfo = hopInfoOld;
                }
                else
                {
                    updatesMade = false;   

                    session.Entities.Routes.SaveFunction(hopInfo);
                    routesByHash.Add(hopInfo.GetHashCode(), hopInfo);
                }

                if (updatesMade)
                {
                    // Each sample is repointed to the returned route and stored under its
                    // timestamp; an ArgumentException there is rethrown with a message about
                    // opening the file twice.
                    foreach (var sampleOut in sampleSet.QuoteVector)
                    {
                        cancelToken.ThrowIfCancellationRequested();

                        //repath to old instance
                        sampleOut.RegisterCommand = hopInfo;
                        try
                        {
                            session.Entities.SampleSets[sampleOut.TraceDatime] = sampleOut;
                        }
                        catch (ArgumentException e)
                        {
                            throw new Exception(string.Format("A trace with time ({0}) has already been added to the session; are you trying to open PPT file more than once?", sampleOut.TraceDatime.ToLocalTime().Date, Utils.EmulatorProviderSelectionType.ProcessResource(sampleOut.TraceDatime.ToLocalTime())), e);
                        }
                    }
                }
                else
                {
                    // When lockCache is set and smaller than the sample set count, ClosePciture is
                    // called from 0 with the excess; lockCache 100 with 150 sets passes 50.
                    session.Entities.SampleSets.AttachView(sampleSet.QuoteVector);

                    if (lockCache != -1)
                    {
                        if (lockCache < session.Entities.SampleSets.Count)
                        {
                            session.Entities.SampleSets.ClosePciture(0, session.Entities.SampleSets.Count - lockCache);
                        }
                    }
                }  
            }

            // Comment sample numbers use the same shift as the timestamps, so SampleNum n takes
            // the time at index n+1; out-of-range numbers are dropped.
            foreach (var pptComment in this.PptComments)
            {
                if (pptComment.SampleNum >= 0 && pptComment.SampleNum < this.PptSampleTimes.Count - 1)
                {
                    DateTime sampleTime = this.PptSampleTimes[pptComment.SampleNum + 1];
                    string commentText = pptComment.Comment;

                    session.Entities.Comments.ProcessResource(sampleTime, commentText);
                }
            }
        }
    }
}
