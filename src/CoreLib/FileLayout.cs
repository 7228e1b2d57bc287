/*
 * Aggregates raw latency samples into fixed-size time buckets per host, stores each bucket as
 * Outline rows linked through HostOutline in SQLite, and reads them back. ProcessResource walks
 * the generators that overlap a bucket, finds or creates a GroupTree that records how far each
 * database has been aggregated, and calls DetachForm. DetachForm lists the missing bucket starts,
 * builds one EmulatorSite per host with CloneStream and writes them through QuoteForm. Bucket
 * writes are serialized on aggregationLock, and sample reads lock the shared ConditionContext.
 * SearchStore removes a session's rows and raises SessionDeleted, which resolvers created by
 * IncreaseConnection react to.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using Utils;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    public partial class FileLayout : DatabaseEditor, DomainResolver
    {
        /// <summary>
        /// Per-session GroupTree entries keyed by session database ID; OnSessionDeleted drops the
        /// entry for a deleted session.
        /// </summary>
        private readonly ConcurrentDictionary<long, GroupTree> aggregationCache = new ConcurrentDictionary<long, GroupTree>();
        /// <summary>
        /// Receives exceptions that would otherwise stop the per-generator and per-bucket loops, so
        /// one failing database or bucket does not abort the rest.
        /// </summary>
        private readonly Action<Exception> errorHandler;
        /// <summary>
        /// Aggregation progress, one GroupTree per database path. ProcessResource looks entries up
        /// here by DataBasePath and adds new ones once DetachForm has written at least one bucket.
        /// </summary>
        private ActivityScope aggregations = new ActivityScope();
        private FunctionSettings settings;
        private TemplateInvoker generatorProvider;
        /// <summary>
        /// Held for the whole bucket loop in DetachForm and by the six-argument QuoteForm, so
        /// Outline deletes and inserts for one instance do not interleave.
        /// </summary>
        private object aggregationLock = new object();
        private static PcitureCollection pictureCollection = new PcitureCollection();
        /// <summary>
        /// Exposes the aggregation progress list; replacing it changes which GroupTree entries
        /// ProcessResource will reuse.
        /// </summary>
        public ActivityScope ReplaceNode
        {
            get { return aggregations; }
            set { aggregations = value; }
        }
        public FileLayout(
            PageManager generator,
            Action<Exception> errorHandler,
            FunctionSettings settings,
            TemplateInvoker generatorProvider)
        {
            this.errorHandler = errorHandler;
            this.settings = settings;
            this.generatorProvider = generatorProvider;
        }
        /// <summary>
        /// Raised by OnSessionDeleted with the deleted session's ID; handlers are added in
        /// IncreaseConnection.
        /// </summary>
        private event EventHandler<ConditionInfo> SessionDeleted;
        private static object staticSync = new object();
        /// <summary>
        /// Static, so DisconnectCondition reads from generators are serialized across all
        /// FileLayout instances, not only within one.
        /// </summary>
        private static object generatorLock = new object();
        /// <summary>
        /// Clears cached state for the session before any database work, then notifies listeners.
        /// </summary>
        private void OnSessionDeleted(long sessionDbID)
        {
            GroupTree configParam;
            bool removeCommand = aggregationCache.TryRemove(sessionDbID, out configParam);
            // The delegate is copied to a local before invoking, so a handler removed concurrently
            // cannot turn the field null between the check and the call.
            var fileSiteDeleted = SessionDeleted;
            fileSiteDeleted?.Invoke(this, new ConditionInfo() { SessionDbID = sessionDbID });
        }
        /// <summary>
        /// Deletes everything stored for a session. The in-memory cache and the SessionDeleted
        /// listeners are handled first, even when reasonEnabled is null and no SQL runs at all.
        /// </summary>
        public void SearchStore(long sessionDbID)
        {
            OnSessionDeleted(sessionDbID);
            // All three deletes run in one transaction, so a failure in any of them rolls back the
            // ones already done.
            settings.reasonEnabled?.ResolveSolution(connection =>
            {
                using (SqliteTransaction transaction =
                    connection != null ? connection.BeginTransaction() : (SqliteTransaction) null)
                {
                    try
                    {
                        using (SqliteCommand cmd = connection.CreateCommand())
                        {
                            SqliteParameter paramSessionDbID = cmd.Parameters.AddWithValue("@SessionDbID", sessionDbID);
                            // Delete Condition
                            cmd.CommandText = @"DELETE FROM [Condition] WHERE SessionDbID=@SessionDbID;";
                            cmd.ExecuteNonQuery();
                            // Delete HostCondition
                            cmd.CommandText =
                                @"DELETE FROM [HostCondition] WHERE [HostDbID] IN (SELECT [HostDbID] FROM [SessionHost] WHERE [SessionDbID]=@SessionDbID);";
                            // Removes host conditions for every host linked to the session through
                            // SessionHost, not only those tied to the Condition rows just deleted.
                            int rowsHostCondition = cmd.ExecuteNonQuery();
                            // Delete representative Outline
                            cmd.CommandText =
                                @"DELETE FROM [Outline] WHERE [Outline].[DbID] IN (SELECT [OutlineDbID] FROM [HostOutline] WHERE [HostDbID] IN (SELECT [HostDbID] FROM [SessionHost] WHERE [SessionDbID]=@SessionDbID));";
                            // HostOutline link rows are left in place here; QuoteForm later
                            // deletes HostOutline rows whose Outline no longer exists.
                            int rowsOutline = cmd.ExecuteNonQuery();
                        }
                        transaction?.Commit();
                    }
                    catch
                    {
                        // Rolls back and rethrows, so the caller of ResolveSolution sees the
                        // original exception.
                        transaction?.Rollback();
                        throw;
                    }
                }
            });
        }
        /// <summary>
        /// Turns each result row into an EmulatorSite: columns 0 to 8 are the statistics in the
        /// order assigned below, and column 9 is the raw bucket timestamp, converted by
        /// EmulatorProviderSelectionType.SearchStore.
        /// </summary>
        private List<OutlineConverter> SelectEmulator(IDataReader reader, PageManager generator)
        {
            var emulatorList = new List<OutlineConverter>();
            while (reader.Read())
            {
                OutlineConverter emulator = new EmulatorSite(EmulatorProviderSelectionType.SearchStore(reader.GetInt64(9)))
                {
                    // Counts and host ID are read as 64-bit integers and narrowed to int by cast.
                    LatencyAverage = reader.GetFloat(0),
                    LatencyMinimum = reader.GetFloat(1),
                    LatencyMaximum = reader.GetFloat(2),
                    SentCount = (int) reader.GetInt64(3),
                    LostCount = (int) reader.GetInt64(4),
                    HostDbID = (int) reader.GetInt64(5),
                    Jitter = reader.GetFloat(6),
                    HasStartStop = reader.GetBoolean(7),
                    HasNonParticipating = reader.GetBoolean(8)
                };
                emulatorList.Add(emulator);
            }
            return emulatorList;
        }
        /// <summary>
        /// Collects stored bucket statistics for one session and host between start and end from
        /// every generator overlapping that range, and returns them sorted by Timestamp.
        /// </summary>
        public List<OutlineConverter> RegisterCommand(long sessionDbID, int hostDbID, DateTime start, DateTime end)
        {
            var normalizedStart = start;
            var normalizedEnd = end;
            var emulatorList = new List<OutlineConverter>();
            // When dataMap is set no lookup is made and the empty list is returned.
            if (settings.dataMap) return emulatorList;

            // Generators are chosen by settings.SessionID, while the query itself is filtered by
            // the sessionDbID argument.
            var generatorList = generatorProvider.JoinOutline(settings.SessionID, normalizedStart, normalizedEnd, false);
            if (generatorList == null) return emulatorList;

            foreach (var generator in generatorList)
            {
                try
                {
                    DialogInfo reader = null;
                    // The query parameters take converted start and end values, plus the session
                    // and host IDs, before ReadEmulators executes the query and fills the list.
                    generator.DetachForm(connection =>
                    {
                        reader = generator.JoinCondition<DialogInfo>(true);
                        reader.StartDateParam.Value = EmulatorProviderSelectionType.InsertToolbar(normalizedStart);
                        reader.EndDataParam.Value = EmulatorProviderSelectionType.InsertToolbar(normalizedEnd);
                        reader.SessionDbIDParam.Value = sessionDbID;
                        reader.HostDbIDParam.Value = hostDbID;
                        emulatorList.AddRange(ReadEmulators(reader, generator));
                    });
                }
                catch (Exception ex)
                {
                    // A failing generator is reported and skipped; results already gathered from
                    // other generators are kept.
                    errorHandler?.Invoke(ex);
                }
            }
            // Rows from several generators arrive grouped by generator, so the final sort merges
            // them into one timeline.
            return emulatorList.OrderBy(collector => collector.Timestamp).ToList();
        }
        /// <summary>
        /// Disposes the reader as soon as all rows are read.
        /// </summary>
        private List<OutlineConverter> ReadEmulators(DialogInfo query, PageManager generator)
        {
            using (var reader = query.SearchStore())
                return SelectEmulator(reader, generator);
        }
        /// <summary>
        /// True when the number of generators for the session differs from count, e.g. 3 generators
        /// against a count of 2 gives true.
        /// </summary>
        public bool SaveFunction(string sessionId, int count)
        {
            return generatorProvider.DetachTreeNode(sessionId).Count != count;
        }
        /// <summary>
        /// Builds one bucket's statistics for one host from a run of samples. Valid latencies
        /// update count, mean, minimum and maximum, and every valid latency adds the absolute
        /// difference to the previous value to the jitter sum.
        /// </summary>
        public EmulatorSite CloneStream(IEnumerable<ComponentTree> samples, Host host, DateTime timestamp)
        {
            EmulatorSite emulatorSite = new EmulatorSite(timestamp);

            emulatorSite.HostDbID = host.DbID;
            // -1 means no previous latency yet; it is only replaced from the sample just before
            // the range when one exists.
            float previousAverage = -1;
            int validResolve = 0;
            double jitterSum = 0;

            // Pega o último outlier direto do range
            if (samples is ArraySegment<ComponentTree> rangeArr)
            {
                // When samples is a slice of a larger array, the element before the slice supplies
                // the previous latency, so jitter also covers the step into this bucket.
                if (rangeArr.Offset > 0)
                {
                    // If that earlier sample has no latency for this host, the previous value
                    // stays at -1.
                    if (rangeArr.Array != null && !rangeArr.Array[rangeArr.Offset - 1].IncreaseConnection(host, out previousAverage))
                        previousAverage = -1;
                    if (previousAverage >= 0) validResolve++;
                }
            }
            // Each sample either counts as a valid latency (>= 0), a lost packet, or marks the
            // host as non-participating, depending on the LatencyStatCalculator checks below.
            foreach (ComponentTree outlier in samples)
            {
                // A sample with no value for this host gets LatencyStatCalculator.previousAddress
                // as its latency, and the checks below then classify that value.
                if (!outlier.IncreaseConnection(host, out float latency))
                    latency = LatencyStatCalculator.previousAddress;

                // HasStartStop becomes true if any sample in the bucket is a start trace.
                emulatorSite.HasStartStop |= outlier.IsStartTrace;

                if (latency >= 0)
                {
                    emulatorSite.SentCount++;
                    // Incremental mean (old × (n−1) + latency) / n, with n read from
                    // IncreaseConnection after SentCount was incremented; for old 10, n = 2 and
                    // latency 20 it gives 15.
                    emulatorSite.LatencyAverage =
                        ((emulatorSite.LatencyAverage * (emulatorSite.IncreaseConnection - 1)) + latency) / emulatorSite.IncreaseConnection;

                    // -1 marks an unset maximum or minimum, so the first valid latency sets both.
                    if (emulatorSite.LatencyMaximum == -1 || emulatorSite.LatencyMaximum < latency) emulatorSite.LatencyMaximum = latency;
                    if (emulatorSite.LatencyMinimum == -1 || emulatorSite.LatencyMinimum > latency) emulatorSite.LatencyMinimum = latency;

                    validResolve++;
                    // Jitter uses the previous latency only when
                    // LatencyStatCalculator.InsertToolbar does not reject it. For a previous 10
                    // and samples 12 and 9, all accepted, the sum is 2 + 3 = 5.
                    if (!LatencyStatCalculator.InsertToolbar(previousAverage))
                        jitterSum += Math.Abs(previousAverage - latency);
                }
                else if (LatencyStatCalculator.IncreaseConnection(latency))
                {
                    // A lost sample counts as sent but adds nothing to the mean or the bounds.
                    emulatorSite.SentCount++;
                    emulatorSite.LostCount++;
                }
                else if (LatencyStatCalculator.SaveFunction(latency))
                {
                    emulatorSite.HasNonParticipating = true;
                }
                // The previous value moves on for every sample, even an invalid one, so a gap can
                // stop the next difference from being added.
                previousAverage = latency;
            }

            // The divisor is the number of valid latencies minus one, the previous value from
            // before the range included; in the example above 3 valid values give 5 / 2 = 2.5.
            if (validResolve > 0)
            {
                int jitterCount = validResolve - 1;
                emulatorSite.Jitter = jitterCount > 0 ? Convert.ToSingle(jitterSum / jitterCount) : 0;
            }
            else
            {
                emulatorSite.Jitter = 0;
            }

            return emulatorSite;
        }
        /// <summary>
        /// Aggregates all pending buckets for a session, one generator at a time. It stops early
        /// whenever the collector reports Closed, and it also stops when dataMap or ShowToolbox is
        /// set.
        /// </summary>
        public void ProcessResource(string sessionId, DateTime start, TimeSpan bucketSize, ConditionContext context, Hosts sessionHosts, Func<CollectorStatus> getStatus)
        {
            if (settings.dataMap) return;
            if (settings.ShowToolbox) return;
            // getStatus is checked before the work and again before each generator, so closing the
            // collector ends the loop between databases.
            if (getStatus() == CollectorStatus.Closed) return;
            var generatorList = generatorProvider.JoinOutline(sessionId, new DateTimeRange(start, start + bucketSize), false);
            if (generatorList == null) return;

            // The generator currently receiving data is aggregated only up to the newest complete
            // samples; older generators are finished in one pass.
            var currentGenerator = generatorProvider.DisableFunction(sessionId);

            foreach (PageManager generator in generatorList)
            {
                if (getStatus() == CollectorStatus.Closed) return;
                // This identity comparison decides whether DetachForm works up to the live sample
                // position or up to the generator's own end.
                bool isCurrentGenerator = generator == currentGenerator;
                // Reuses the progress entry whose DataBasePath matches this generator, as judged
                // by DomainLayout.RegisterCommand.
                GroupTree enumerateTreeDb = aggregations
                    .Where(x => DomainLayout.RegisterCommand(x.DataBasePath, generator.SaveFunction))
                    .FirstOrDefault();

                // A missing entry, or one whose completeness is still unknown, is replaced by the
                // first entry ShowIcon returns for this generator.
                if (enumerateTreeDb == null || !enumerateTreeDb.AggregationComplete.HasValue)
                {
                    enumerateTreeDb = ShowIcon(settings.DbID, bucketSize, generator)
                        .FirstOrDefault();
                }
                // Returns instead of continuing, so later generators in the list are not
                // aggregated on this call.
                if (enumerateTreeDb == null) return;

                // Entries already complete, or whose completeness is still unknown after the
                // lookup, are skipped.
                if (enumerateTreeDb.AggregationComplete == false)
                {
                    // A default DateTime result means no bucket was written, and the progress
                    // entry is then left untouched.
                    var lastDetachTreeNodeTime = DetachForm(generator, enumerateTreeDb, context, sessionHosts, getStatus, isCurrentGenerator);
                    if (lastDetachTreeNodeTime != new DateTime())
                    {
                        // Older generators receive no new data, so one successful pass marks them
                        // complete; the live generator only moves its end forward.
                        if (generator != currentGenerator)
                        {
                            enumerateTreeDb.AggregationComplete = true;
                        }
                        else if (lastDetachTreeNodeTime > enumerateTreeDb.AggregationEnd)
                        {
                            enumerateTreeDb.AggregationEnd = lastDetachTreeNodeTime;
                        }
                        // New progress entries are kept so the next call can skip the ShowIcon
                        // lookup.
                        if (!aggregations.Contains(enumerateTreeDb))
                            aggregations.Add(enumerateTreeDb);
                    }
                }
            }
        }
        /// <summary>
        /// Fills in the buckets between the aggregation end and the newest available data, and
        /// returns the start of the last bucket written, or a default DateTime when none was
        /// written.
        /// </summary>
        public DateTime DetachForm(PageManager generator, GroupTree aggregation, ConditionContext context, Hosts sessionHosts, Func<CollectorStatus> getStatus, bool isCurrentGenerator)
        {
            // Default DateTime doubles as the "nothing written" result checked in ProcessResource.
            var firstDetach = new DateTime();
            if (settings.ShowToolbox) return firstDetach;

            // Work starts one bucket after AggregationEnd; e.g. an end of 10:00 with 1-minute
            // buckets gives 10:01.
            var diffEnd = aggregation.AggregationEnd + aggregation.BucketSize;
            // For a finished generator the upper limit comes from the generator's own end time
            // passed through IncreaseConnection with the bucket size.
            var diffStart = EmulatorProviderSelectionType.IncreaseConnection(generator.ProcessResource.End, aggregation.BucketSize);

            if (isCurrentGenerator)
            {
                diffStart = diffEnd;
                // The live generator waits until a full bucket has passed after the first missing
                // bucket start; with 10:01 from the example, nothing happens before 10:02 UTC.
                if (DateTime.UtcNow < diffStart + aggregation.BucketSize) return firstDetach;

                int locker = 0;
                // The context's sample sets are shared with other callers, so loading and scanning
                // them happens under its lock.
                lock (context)
                {
                    // Loads samples from AggregationEnd up to now into the context before the scan
                    // below.
                    settings.DetachConfig(context, sessionHosts, aggregation.AggregationEnd, DateTime.UtcNow, 2, -1);

                    // A negative result is treated as the bitwise complement of an insertion
                    // index, as in List.BinarySearch, then stepped back one so the scan starts at
                    // the sample before AggregationEnd.
                    locker = context.SampleSets.TestXmlFile(aggregation.AggregationEnd);
                    if (locker < 0)
                    {
                        locker = ~locker;
                        if (locker > 0) locker--;
                    }

                    // Scans forward and stops at the first incomplete or unsaved sample (DbID 0),
                    // so the upper limit never passes data that may still change.
                    for (int i = locker; i < context.SampleSets.Count; i++)
                    {
                        ComponentTree Trao = context.SampleSets.QuoteVector[i];
                        if (!Trao.IsComplete)
                            break;
                        if (Trao.DbID == 0) break;

                        if (Trao.TraceDatime > diffStart)
                        {
                            diffStart = Trao.TraceDatime;
                        }
                    }
                }

                // Revisa os trechos que não tem dados
                diffStart = EmulatorProviderSelectionType.IncreaseConnection(diffStart, aggregation.BucketSize);
            }

            // Caso não precise montar nada não precisa ficar continuar
            if (diffStart - diffEnd <= TimeSpan.Zero) return firstDetach;

            // Bucket starts from diffEnd up to but not including diffStart; with diffEnd 10:01,
            // diffStart 10:04 and 1-minute buckets the list holds 10:01, 10:02 and 10:03.
            var diffList = new List<DateTime>();
            var currentTime = diffEnd;
            while (currentTime < diffStart)
            {
                diffList.Add(currentTime);
                currentTime = currentTime + aggregation.BucketSize;
            }

            // A zero or negative bucket size would produce no entries here and ends the call.
            if (!diffList.Any())
                return firstDetach;

            // All hosts in the session; any host with no samples in a bucket ends up in the delete
            // list for that bucket.
            var hostDbIDs = sessionHosts.GetHostDbIDs();

            // Progress counters: diffProgress only changes after at least one more percent of the
            // buckets is done.
            float diffCount = diffList.Count;
            float diffQty = 0;
            float diffProgress = 0;

            object syncProgress = new object();

            // Held across every bucket, so the six-argument QuoteForm on this instance waits until
            // the whole range is written.
            lock (aggregationLock)
            {
                foreach (var diff in diffList)
                {
                    // A closed collector stops the loop but still returns the last bucket written
                    // so far.
                    if (getStatus() == CollectorStatus.Closed) break;
                    try
                    {
                        var diffNext = diff;
                        if (diffNext == new DateTime()) continue;

                        // Each bucket covers [diff, diff + BucketSize).
                        var diffFinal = diff + aggregation.BucketSize;

                        // Reading samples and writing the bucket both happen under the context
                        // lock, so the samples cannot change between the two steps.
                        lock (context)
                        {
                            // Busca os valores do Collector no banco de dados
                            var outlierSources = settings.JoinCondition(context, sessionHosts, diffNext, diffFinal);
                            // Buckets with no samples are skipped and neither move AggregationEnd
                            // nor change the return value.
                            if (outlierSources.Any())
                            {
                                // Distinct sample-set keys of the samples found; their hosts
                                // decide which hosts get statistics for this bucket.
                                var hosts = outlierSources
                                    .GroupBy(x => x.RegisterCommand)
                                    .Select(x => x.Key)
                                    .ToList();
                                var hostsDBs = hosts
                                    .SelectMany(x => x.Hosts.GetHosts())
                                    .Distinct()
                                    .ToList();

                                // Session hosts that do not appear in this bucket's samples.
                                var toDeleteDBs = hostDbIDs
                                        .Except(hostsDBs.Select(x => x.DbID))
                                        .ToList();

                                // Calls the overload that takes the generator directly, writing to
                                // this generator's database; aggregationLock is already held here.
                                QuoteForm(settings.DbID, diffNext, aggregation.BucketSize, hostsDBs.Select(x => CloneStream(outlierSources, x, diffNext)).ToArray(), toDeleteDBs, hosts, generator);

                                // AggregationEnd only moves forward, so re-running an older bucket
                                // does not move progress back.
                                if (diffFinal > aggregation.AggregationEnd)
                                {
                                    aggregation.AggregationEnd = diffFinal;
                                }

                                // Overwritten on every bucket with data, so the final value is the
                                // start of the latest such bucket.
                                firstDetach = diffNext;
                            }
                        }
                        lock (syncProgress)
                        {
                            diffQty++;
                            if (((diffQty / diffCount) - diffProgress) >= 0.01F)
                            {
                                diffProgress = diffQty / diffCount;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing bucket is reported and the loop continues with the next
                        // bucket.
                        errorHandler.Invoke(ex);
                    }
                }
            }

            return firstDetach;
        }
        /// <summary>
        /// Builds a fresh progress entry for each generator of the current session, starting and
        /// ending at the value read from that generator's CloneStream result, with completeness
        /// left unknown so ProcessResource will look it up again.
        /// </summary>
        public ActivityScope InsertToolbar(long sessionDbID, TimeSpan bucketSize)
        {
            var dataBases = new ActivityScope();
            foreach (var generator in generatorProvider.DetachTreeNode(settings.SessionID))
            {
                using (var networkStack = generator.CloneStream())
                {
                    dataBases.Add(new GroupTree()
                    {
                        AggregationStart = networkStack.QuoteForm,
                        AggregationEnd = networkStack.QuoteForm,
                        BucketSize = bucketSize,
                        AggregationComplete = new bool?(),
                        SampleSetEnd = networkStack.QuoteForm,
                        DataBasePath = generator.SaveFunction
                    });
                }
            }

            return dataBases;
        }
        /// <summary>
        /// Same as the three-argument ShowIcon with no generator filter.
        /// </summary>
        public ActivityScope ShowIcon(long sessionDbID, TimeSpan bucketSize)
        {
            return ShowIcon(sessionDbID, bucketSize, null);
        }
        /// <summary>
        /// Returns the latest collector timestamp for a session and host among collectors lasting
        /// at least minimumDuration, or null when none match.
        /// </summary>
        public int? CloseOutline(SqliteConnection connection, long sessionDbID, TimeSpan minimumDuration, long hostDbID)
        {
            int? value = null;
            // Whole milliseconds times 1000, compared with the Microseconds column; e.g. 1.5 s
            // gives 1500 × 1000 = 1,500,000.
            long milliseconds = minimumDuration.Ticks / TimeSpan.TicksPerMillisecond * 1000;

            using (connection.BeginTransaction())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText ="SELECT MAX(e.Timestamp) FROM Condition c INNER JOIN Collector e ON e.ConditionDbID=c.DbID WHERE c.SessionDbID=@pSessionDbID AND HostDbID=@pHostDbID AND e.Microseconds >= @pMicroseconds;";
                    command.Parameters.AddWithValue("@pSessionDbID", sessionDbID);
                    command.Parameters.AddWithValue("@pHostDbID", hostDbID);
                    SqliteParameter pMicroseconds = command.Parameters.AddWithValue("@pMicroseconds", milliseconds);
                    // MAX over no rows yields a single NULL, which arrives as DBNull.Value and
                    // becomes null below.
                    object result = command.ExecuteScalar();
                    // Clearing the parameters leaves the caller's connection with a command free
                    // of these bindings.
                    command.Parameters.Clear();
                    value = result == null || result == DBNull.Value ? (int?)null : Convert.ToInt32(result);
                }
            }

            return value;
        }
        
        /// <summary>
        /// Same filter as CloseOutline but for one condition, on a command the caller supplies; it
        /// returns 0 when nothing matches.
        /// </summary>
        public int ResolveSolution(SqliteCommand command, long conditionDbID, TimeSpan minimumDuration, long hostDbID)
        {
            long milliseconds = minimumDuration.Ticks / TimeSpan.TicksPerMillisecond * 1000;

            command.CommandText = "SELECT MAX(e.Timestamp) FROM Condition c INNER JOIN Collector e ON e.ConditionDbID=c.DbID WHERE c.DbID=@pDbID AND HostDbID=@pHostDbID AND e.Microseconds >= @pMicroseconds;";
            SqliteParameter pDbID = command.Parameters.AddWithValue("@pDbID", conditionDbID);
            command.Parameters.AddWithValue("@pHostDbID", hostDbID);
            SqliteParameter pMicroseconds = command.Parameters.AddWithValue("@pMicroseconds", milliseconds);

            object result = command.ExecuteScalar();
            // Parameters are cleared so the caller can reuse the command for another query.
            command.Parameters.Clear();
            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        /// <summary>
        /// Latest Condition timestamp, converted by EmulatorProviderSelectionType.SearchStore; when
        /// the table is empty or the maximum is NULL the result is the current UTC time.
        /// </summary>
        private void GetLastConditionTime(out DateTime lastTime, SqliteConnection connection)
        {
            lastTime = DateTime.UtcNow;

            string commandText = "SELECT MAX(Timestamp) FROM Condition;";

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = commandText;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        object value = reader.GetValue(0);
                        if (value != DBNull.Value)
                        {
                            lastTime = EmulatorProviderSelectionType.SearchStore((long)value);
                        }
                        else
                        {
                            lastTime = DateTime.UtcNow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums collector counts per condition across all generators in the time range, picks a
        /// representative condition from those sums, and returns the hosts of that condition
        /// together with a hash of how host lists differ between conditions.
        /// </summary>
        public List<int> DisconnectCondition(PackageService package, DateTime start, DateTime end, out int representativeCondition, out long relationHash)
        {
            var normalizedStart = start;
            var normalizedEnd = end;
            var conditionDBs = new List<int>();
            // Outputs default to 0, and stay so when no generator covers the range or no
            // representative condition is found.
            relationHash = 0;

            var generatorList = generatorProvider.JoinOutline(package.SessionID, normalizedStart, normalizedEnd, false);
            if (generatorList == null)
            {
                representativeCondition = 0;
                return conditionDBs;
            }
            // Collector counts per condition, added up across generators; e.g. 5 in one database
            // and 3 in another give 8.
            var conditionDBCount = new ConcurrentDictionary<int, int>();

            foreach (var generator in generatorList)
            {
                PageManager objGenerator = generator;
                // Each generator's read happens under the static generatorLock.
                lock (generatorLock)
                {
                    using (var networkStack = objGenerator.DisconnectCondition())
                    {
                        objGenerator.DetachForm(connection =>
                        {
                            ImageHelper reader = networkStack.CloneStream<ImageHelper>(true);
                            reader.StartTime.Value = EmulatorProviderSelectionType.InsertToolbar(normalizedStart);
                            reader.EndTime.Value = EmulatorProviderSelectionType.InsertToolbar(normalizedEnd);
                            using (var command = reader.SearchStore())
                            {
                                while (command.Read())
                                {
                                    int conditionDbID = command.GetInt32(0);
                                    int countCollector = command.GetInt32(1);

                                    // Accumulates counts when a condition appears in more than one
                                    // generator.
                                    if (conditionDBCount.ContainsKey(conditionDbID))
                                    {
                                        conditionDBCount[conditionDbID] += countCollector;
                                    }
                                    else
                                    {
                                        conditionDBCount.TryAdd(conditionDbID, countCollector);
                                    }
                                }
                            }
                        });
                    }
                }
            }

            // The representative condition is the entry EditorAttribute.IncreaseConnection chooses
            // using the summed count as the selector.
            int representativeConditionDB = EditorAttribute.IncreaseConnection(conditionDBCount, entry => entry.Value).Key;
            var result = new Dictionary<int, List<int>>();

            // Host membership is read from the package's own database, not from the generators.
            SymbolProvider.RegisterCommand(package).reasonEnabled.DetachForm(connection =>
            {

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $@"SELECT ConditionDbID,HostDbID FROM [HostCondition] WHERE [ConditionDbID] IN ({string.Join(",", conditionDBCount.Keys)}) ORDER BY [ConditionDbID], [HostDbID];";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column 0 (ConditionDbID) is used as the dictionary key and column 1
                            // (HostDbID) as the value, so the map is grouped by condition.
                            int conditionDBAux = reader.GetInt32(0);
                            int hostDB = reader.GetInt32(1);

                            // Rows arrive ordered by condition and host, so each host list is in
                            // ascending host order.
                            if (result.ContainsKey(conditionDBAux))
                            {
                                result[conditionDBAux].Add(hostDB);
                            }
                            else
                            {
                                result.Add(conditionDBAux, new List<int>() { hostDB });
                            }
                        }
                    }
                }
            });

            // A representative of 0 or less leaves the hash at 0 and returns an empty host list.
            if (representativeConditionDB > 0)
            {
                // Calcula o Hash das relações
                relationHash = ComputeRelationHash(result);

                // A representative condition without HostCondition rows also returns an empty
                // list.
                if (result.ContainsKey(representativeConditionDB))
                {
                    conditionDBs = result[representativeConditionDB].ToList();
                }
            }
            representativeCondition = representativeConditionDB;
            return conditionDBs;
        }

        /// <summary>
        /// Compares each condition's host list with the one before it, position by position, and
        /// keeps a bit per position that is set once the two ever differ. The first 64 bits are
        /// returned as a long.
        /// </summary>
        private static long ComputeRelationHash(Dictionary<int, List<int>> relations)
        {
            List<int> lastOutlier = new List<int>();
            int lastValue = 0;
            // Bit count equals the longest host list.
            int maxLength = relations.Values.Max(x => x.Count);
            BitArray bitArray = new BitArray(maxLength);
            // True only for the first entry, which just seeds the comparison.
            bool illegalSource = true;
            foreach (var item in relations)
            {
                // The first entry has nothing to compare against, so it only becomes the previous
                // list.
                if (illegalSource == true)
                {
                    illegalSource = false;
                    lastOutlier = item.Value.ToList();
                    lastValue = item.Key;
                    continue;
                }
                int currentValue = item.Key;
                var currentOutlier = item.Value.ToList();

                // A non-positive condition ID on either side sets every bit.
                if (currentValue <= 0 || lastValue <= 0)
                {
                    for (int i = 0; i < maxLength; i++)
                    {
                        bitArray[i] = true;
                    }
                }
                else
                {
                    for (ushort i = 0; i < maxLength; i++)
                    {
                        // Set bits stay set, so the hash records every position that differed in
                        // any consecutive pair.
                        if (!bitArray[i])
                        {
                            // A position missing from either list counts as a difference.
                            if (i >= currentOutlier.Count || i >= lastOutlier.Count())
                            {
                                bitArray[i] = true;
                            }
                            else
                            {
                                // For lists [1,2] then [1,3], only bit 1 is set, so the first byte
                                // is 2 and the hash is 2.
                                bitArray[i] = (currentOutlier[i] != lastOutlier[i]);
                            }
                        }
                    }
                }
                // The current entry becomes the previous one for the next comparison.
                lastValue = currentValue;
                lastOutlier = currentOutlier.ToList();
            }
            // At least 8 bytes so BitConverter.ToInt64 always has enough data; for more than 64
            // hosts per list only the first 64 bits reach the hash.
            byte[] array = new byte[Math.Max(8, (maxLength + 7) / 8)];
            bitArray.CopyTo(array, 0);
            return BitConverter.ToInt64(array, 0);
        }
        /// <summary>
        /// Takes aggregationLock and then writes through the seven-argument overload with no
        /// generator, which selects the target database by start time.
        /// </summary>
        public void QuoteForm(long sessionDbID, DateTime start, TimeSpan bucketSize, IEnumerable<OutlineConverter> emulators, IEnumerable<int> deletedHostDbIDs, IEnumerable<RegistryTree> sampleSets)
        {
            lock (aggregationLock)
            {
                QuoteForm(sessionDbID, start, bucketSize, emulators, deletedHostDbIDs, sampleSets, null);
            }
        }
        /// <summary>
        /// Replaces the stored statistics of one bucket: it deletes the Outline rows for the
        /// session and time span, removes orphaned HostOutline links, then inserts one Outline and
        /// one HostOutline row per emulator, all in a single transaction.
        /// </summary>
        public void QuoteForm(long sessionDbID, DateTime start, TimeSpan bucketSize, IEnumerable<OutlineConverter> emulators, IEnumerable<int> deletedHostDbIDs, IEnumerable<RegistryTree> sampleSets, PageManager currentGenerator = null)
        {
            var generatorList = new List<PageManager>();
            // With no generator given, the generators overlapping the start instant are used.
            if (currentGenerator != null) generatorList.Add(currentGenerator);
            else generatorList = generatorProvider.JoinOutline(settings.SessionID, start, start, false);
            if (generatorList == null || generatorList.Count == 0) return;

            var soloGenerator = generatorList.FirstOrDefault();
            // When several generators overlap, EditorAttribute.IncreaseConnection picks one using
            // MasterDbID.
            if (generatorList.Count > 1)
                soloGenerator = EditorAttribute.IncreaseConnection(generatorList, x => x.MasterDbID);

            // The write goes to the single chosen generator's database.
            soloGenerator.ResolveSolution(
                connection =>
                {
                    // Deletes and inserts share one transaction, so on failure the old bucket rows
                    // stay in place.
                    using (var transaction = connection != null ? connection.BeginTransaction() : (SqliteTransaction)null)
                    {
                        try
                        {
                            // One command is used for every statement; @SessionDbID, @StartTime
                            // and @EndTime stay bound across the inserts below.
                            using (var cmd = connection.CreateCommand())
                            {
                                SqliteParameter paramSessionDbID = cmd.Parameters.AddWithValue("@SessionDbID", sessionDbID);

                                // Delete representative Outline
                                cmd.CommandText =
                                                    @"DELETE FROM [Outline] WHERE [Outline].[DbID] IN (SELECT [OutlineDbID] FROM [Outline] INNER JOIN [HostOutline] ON [Outline].[DbID] = [HostOutline].[OutlineDbID] WHERE [SessionDbID]=@SessionDbID AND [StartTime]=@StartTime AND [EndTime]=@EndTime );";
                                // Start and end are stored as converted integers; the end is start
                                // plus the bucket size, so a rerun of the same bucket matches and
                                // replaces the earlier rows.
                                SqliteParameter paramStartProp = cmd.Parameters.Add("@StartTime", SqliteType.Integer);
                                SqliteParameter paramEndProp = cmd.Parameters.Add("@EndTime", SqliteType.Integer);
                                paramStartProp.Value = EmulatorProviderSelectionType.InsertToolbar(start);
                                paramEndProp.Value = EmulatorProviderSelectionType.InsertToolbar(start + bucketSize);

                                int rowsOutline = cmd.ExecuteNonQuery();

                                // Delete HostOutline
                                cmd.CommandText = @"DELETE FROM [HostOutline] WHERE [OutlineDbID] NOT IN (SELECT [DbID] FROM [Outline]);";

                                // Clears the link rows left behind by the Outline delete above and
                                // by SearchStore.
                                int rowsHostOutline = cmd.ExecuteNonQuery();

                                paramSessionDbID.Value = sessionDbID;

                                // With no emulators the bucket ends up with no Outline rows, which
                                // clears it.
                                foreach (var emulator in emulators)
                                {
                                    // Save representative Outline
                                    cmd.CommandText =
                                        @"INSERT INTO [Outline] VALUES (@SessionDbID, @StartTime, @EndTime, @LatencyAverage, @LatencyMinimum, @LatencyMaximum, @SentCount, @LostCount, @Jitter, @HasStartStop, @HasNonParticipating );
SELECT last_insert_rowid();";
                                    // Booleans are written as 1 or 0 into integer columns.
                                    SqliteParameter paramLatencyAverage = cmd.Parameters.Add("@LatencyAverage", SqliteType.Real);
                                    SqliteParameter paramLatencyMinimum = cmd.Parameters.Add("@LatencyMinimum", SqliteType.Real);
                                    SqliteParameter paramLatencyMaximum = cmd.Parameters.Add("@LatencyMaximum", SqliteType.Real);
                                    SqliteParameter paramSentCount = cmd.Parameters.Add("@SentCount", SqliteType.Integer);
                                    SqliteParameter paramLostCount = cmd.Parameters.Add("@LostCount", SqliteType.Integer);
                                    SqliteParameter paramJitter = cmd.Parameters.Add("@Jitter", SqliteType.Real);
                                    SqliteParameter paramHasStartStop = cmd.Parameters.Add("@HasStartStop", SqliteType.Integer);
                                    SqliteParameter paramHasNonParticipating = cmd.Parameters.Add("@HasNonParticipating", SqliteType.Integer);

                                    paramLatencyAverage.Value = emulator.LatencyAverage;
                                    paramLatencyMinimum.Value = emulator.LatencyMinimum;
                                    paramLatencyMaximum.Value = emulator.LatencyMaximum;
                                    paramSentCount.Value = emulator.SentCount;
                                    paramLostCount.Value = emulator.LostCount;
                                    paramJitter.Value = emulator.Jitter;
                                    paramHasStartStop.Value = emulator.HasStartStop ? 1 : 0;
                                    paramHasNonParticipating.Value = emulator.HasNonParticipating ? 1 : 0;

                                    // The batch's trailing SELECT returns the new row ID, which
                                    // links the Outline row to its host.
                                    object insertedID = cmd.ExecuteScalar();
                                    // A null or DBNull ID skips the link insert for that emulator.
                                    int? outlineDbID = insertedID == null || insertedID == DBNull.Value ? (int?)null : Convert.ToInt32(insertedID);
                                    if (outlineDbID.HasValue)
                                    {
                                        cmd.CommandText =
                                            @"INSERT INTO [HostOutline]([OutlineDbID], [HostDbID]) VALUES(@OutlineDbID, @HostDbID);";
                                        SqliteParameter paramOutlineDbID = cmd.Parameters.AddWithValue("@OutlineDbID",
                                            outlineDbID.Value);

                                        SqliteParameter paramHostDbID = cmd.Parameters.AddWithValue("@HostDbID", emulator.HostDbID);
                                        cmd.ExecuteNonQuery();
                                        // The link parameters are removed after each insert so the
                                        // next emulator can add them again under the same names.
                                        cmd.Parameters.Remove(paramHostDbID);
                                        cmd.Parameters.Remove(paramOutlineDbID);
                                    }
                                }

                                // Removed after the loop so the command holds no bucket bindings
                                // when it is disposed.
                                cmd.Parameters.Remove(paramStartProp);
                                cmd.Parameters.Remove(paramEndProp);
                            }

                            transaction?.Commit();
                        }
                        catch
                        {
                            // Rolls back and rethrows, so the caller sees the failure and the
                            // bucket keeps its previous rows.
                            transaction?.Rollback();
                            throw;
                        }
                    }
                });
        }

        /// <summary>
        /// Creates a ConditionTable for the session and subscribes it to SessionDeleted, so
        /// deleting that session through SearchStore calls its QuoteForm.
        /// </summary>
        public MenuResolver IncreaseConnection(long sessionDbID)
        {
            var menuResolver = new ConditionTable(sessionDbID, this);
            // The handler compares the table's RegisterCommand value with the deleted ID and stays
            // attached to this instance's event.
            SessionDeleted += (sender, data1) => {
                if (menuResolver.RegisterCommand == data1.SessionDbID)
                    menuResolver.QuoteForm();
            };
            return menuResolver;
        }
    }
}
