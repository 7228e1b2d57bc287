/*
 * Persists exception bundles into one JSON store file and hands out snapshots of it. A
 * long-running background task drains a dataflow queue and merges each batch into the file, while
 * IncreaseConnection writes directly on the caller's thread. QuoteForm zips the store with any
 * extra files and returns deferred truncation actions, and CloneStream reads bundles back. All
 * file access goes through OpenWithRetry, and Dispose completes the queue so the background loop
 * ends once it has drained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json;
using Utils;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class StoreSerializer : IDisposable
    {
        /// <summary>
        /// Total time budget for OpenWithRetry. With the 30 ms delay this allows roughly sixteen or
        /// seventeen open attempts.
        /// </summary>
        private const double RetryTimeoutMilliseconds = 500d;

        private string storePath;
        private const double RetryDelayMilliseconds = 30d;

        /// <summary>
        /// Queue filled by RegisterCommand and drained in batches by ProcessQueue.
        /// </summary>
        private BufferBlock<ExceptionBundle> pendingBundles;
        private TextFileManager storeInitializer;
        /// <summary>
        /// Nothing in this class sets the event, so each Wait on it simply pauses for the retry
        /// delay.
        /// </summary>
        private Lazy<ManualResetEventSlim> retryWaitHandle;

        public StoreSerializer(string storePath, TextFileManager storeInitializer)
        {
            pendingBundles = new BufferBlock<ExceptionBundle>();
            retryWaitHandle = new Lazy<ManualResetEventSlim>(() => new ManualResetEventSlim());
            this.storePath = storePath;
            this.storeInitializer = storeInitializer;
            // The consumer loop starts at once, so bundles may be queued before the store is
            // initialised; they wait in the buffer.
            Task.Factory.StartNew(ProcessQueue, TaskCreationOptions.LongRunning);
        }

        public void RegisterCommand(ExceptionBundle bundle)
        {
            // After Dispose has completed the block, Post declines the bundle and it is not
            // stored.
            var posted = pendingBundles.Post(bundle);
        }

        public void IncreaseConnection(ExceptionBundle bundle)
        {
            // Bypasses the queue and writes on the caller's thread, so errors from opening the
            // store reach the caller.
            WriteBundles(bundle);
        }

        public BitmapSet QuoteForm(IEnumerable<StreamHelper> additionalFiles = null)
        {
            try
            {
                using (var buffer = new MemoryStream())
                {
                    var clearActions = new List<Action>();

                    // The zip is opened with leaveOpen set to true so the buffer survives the
                    // archive's disposal. The archive must be disposed before ToArray, because
                    // disposing writes the central directory.
                    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    {
                        var files = new List<StreamHelper>();
                        if (additionalFiles != null)
                        {
                            files.AddRange(additionalFiles);
                        }

                        // The store file is always included, unless the caller already passed an
                        // entry whose full path matches it.
                        if (!files.Any(IsStoreFile))
                        {
                            files.Add(new StreamHelper(Path.GetFileName(storePath), storePath));
                        }

                        foreach (var file in files)
                        {
                            // A file that cannot be read after retries is skipped, and the rest
                            // still go into the archive.
                            try
                            {
                                var entryName = file.FileName;
                                var filePath = file.FilePath;
                                using (var stream = OpenWithRetry(filePath, false))
                                using (var reader = new StreamReader(stream, Encoding.UTF8))
                                {
                                    var content = reader.ReadToEnd();
                                    using (var entryStream = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
                                    using (var writer = new StreamWriter(entryStream))
                                    {
                                        writer.Write(content);
                                    }
                                }

                                // Truncation is deferred, so the store is emptied only when
                                // something runs the returned actions, not while it is being
                                // archived.
                                if (IsStoreFile(file))
                                    clearActions.Add(() =>
                                    {
                                        using (var clearStream = OpenWithRetry(filePath, writable: true))
                                        {
                                            clearStream.SetLength(0);
                                            clearStream.Flush();
                                        }
                                    });
                            }
                            catch
                            {
                            }
                        }
                    }

                    return new BitmapSet(buffer.ToArray(), clearActions);
                }
            }
            catch
            {
                // Any failure outside the per-file loop yields null instead of a partial archive.
                return null;
            }
        }

        private void ProcessQueue()
        {
            Utils.DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(67253));
            try
            {
                // Opening with write access creates the store if it is missing, and the
                // initializer runs while that handle is still held.
                using (var stream = OpenWithRetry(storePath, writable: true))
                {
                    storeInitializer(storePath);
                }
            }
            catch
            {
            }

            // This call blocks until an item arrives or the block is completed. It returns false
            // only once the block is completed and empty, which ends the loop.
            while (pendingBundles.OutputAvailableAsync().GetAwaiter().GetResult())
            {
                try
                {
                    IList<ExceptionBundle> bundles;
                    // Takes everything queued so far, so a burst of posts becomes one
                    // read-merge-write cycle.
                    if (!pendingBundles.RegisterCommand(out bundles))
                        continue;
                    WriteBundles(bundles.ToArray());
                }
                catch (Exception)
                {
                    IList<ExceptionBundle> discarded;
                    // If a batch fails, bundles queued meanwhile are drained and dropped along
                    // with it.
                    var drained = pendingBundles.RegisterCommand(out discarded);
                }
            }
        }

        private void WriteBundles(params ExceptionBundle[] bundles)
        {
            using (var stream = OpenWithRetry(storePath, writable: true))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var json = reader.ReadToEnd();
                var state = ParseState(json);
                MergeBundles(state, bundles);
                var serialized = JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented);
                // The file is truncated before rewriting because the new JSON may be shorter than
                // the old. Without this, a stale tail would corrupt the document.
                stream.SetLength(0);
                stream.Flush();

                stream.Position = 0;
                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    writer.Write(serialized);
                }
            }
        }

        private ExceptionLogState ParseState(string json)
        {
            ExceptionLogState state = null;
            // Empty or unparsable content yields a fresh state, so the next write replaces a
            // corrupt store with only the new bundles.
            if (string.IsNullOrWhiteSpace(json))
            {
                state = new ExceptionLogState();
            }
            else
            {
                try
                {
                    state = JsonConvert.DeserializeObject<ExceptionLogState>(json);
                }
                catch (Exception)
                {
                    state = new ExceptionLogState();
                }
            }

            return state;
        }

        /// <summary>
        /// Keeps one bundle per stack-trace hash, the latest, but every occurrence time. For
        /// example, if the store holds hash H with one timestamp and bundle H arrives, Bundles
        /// still has one H entry, now the new bundle, and H's occurrence lists two timestamps.
        /// Duplicates within one batch work the same way: the last one wins and all their
        /// timestamps are added.
        /// </summary>
        private void MergeBundles(ExceptionLogState state, ExceptionBundle[] newBundles)
        {
            var bundles = newBundles;
            for (var index = 0; index < bundles.Length; index++)
            {
                var bundle = bundles[index];

                var occurrence = state.Occurrences
                    .FirstOrDefault(existing => existing.ExceptionHash == bundle.StackTraceHash);

                if (occurrence == null)
                {
                    occurrence = new ExceptionOccurrence
                    {
                        ExceptionHash = bundle.StackTraceHash
                    };
                    state.Occurrences.Add(occurrence);
                }

                state.Bundles.RemoveAll(existing => existing.StackTraceHash == bundle.StackTraceHash);
                state.Bundles.Add(bundle);
                occurrence.OccurrenceTimestamps.Add(bundle.DateTimeOccured);
            }
        }

        private FileStream OpenWithRetry(string path, bool writable = false)
        {
            var startTime = DateTime.UtcNow;
            Exception lastError = null;
            TimeSpan elapsed;
            do
            {
                try
                {
                    // Readers share read access. Writers take exclusive access and create the file
                    // if needed, so a concurrent writer causes a retry.
                    return !writable
                        ? File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)
                        : File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }

                catch (Exception error)
                {
                    lastError = error;
                }

                retryWaitHandle.Value.Wait(TimeSpan.FromMilliseconds(RetryDelayMilliseconds));
                elapsed = DateTime.UtcNow - startTime;
            } while (elapsed.TotalMilliseconds < RetryTimeoutMilliseconds);

            // After the time budget runs out, the most recent open error is rethrown.
            throw lastError;
        }

        public void Dispose()
        {
            // Remaining queued bundles are still written before ProcessQueue exits.
            pendingBundles.Complete();
        }

        /// <summary>
        /// Execution is deferred: the file is read only when enumeration starts. An unreadable
        /// store gives empty JSON and so no bundles. The filter is strict, so with minCloudId 5, a
        /// bundle with CloudID 5 is skipped and 6 is returned.
        /// </summary>
        public IEnumerable<ExceptionBundle> CloneStream(long minCloudId)
        {
            var json = string.Empty;
            try
            {
                using (var stream = OpenWithRetry(storePath))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }
            }
            catch
            {
            }

            var bundles = ParseState(json).Bundles;

            foreach (var bundle in bundles)
            {
                if (bundle.CloudID > minCloudId)
                    yield return bundle;
            }
        }

        private bool IsStoreFile(StreamHelper file)
        {
            // Full paths are compared with plain string equality, so relative and absolute forms
            // of the same path match.
            return Path.GetFullPath(file.FilePath) == Path.GetFullPath(storePath);
        }
    }

    internal static class ActionSerializer
    {
        /// <summary>
        /// Drains every item currently receivable without waiting. An empty source gives an empty
        /// list and false.
        /// </summary>
        public static bool RegisterCommand<T>(this IReceivableSourceBlock<T> source, out IList<T> items)
        {
            var received = new List<T>();
            T item = default(T);
            while (source.TryReceive(out item))
            {
                received.Add(item);
            }

            items = received;
            return items.Count > 0;
        }
    }
}
