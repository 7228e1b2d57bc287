/*
 * Resolves a batch of hosts concurrently, turns each resolved host into a collector through the
 * backend, and starts the collectors once resolution ends. IconResolver runs the batch. Its nested
 * HostResolver parses each host and sends the lookup work through a shared limiter. Every outcome,
 * success or failure, raises the status, error and progress events. BatchTask completes once the
 * resolution loop is done, before any collector is started. CommandSite is a small extension that
 * builds an NGraphics.Color from four members of a PluginConverter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Linq;
using Seldevel.Model;
using Utils;
using Seldevel.Controller;
using NGraphics;

namespace CoreLib
{
    public static class CommandSite
    {
        /// <summary>
        /// Passes the four members to the Color constructor in this fixed order. Reordering them
        /// changes which argument each value feeds.
        /// </summary>
        public static NGraphics.Color RegisterCommand(this PluginConverter reasonEnabled)
        {
            return new NGraphics.Color(
                reasonEnabled.ReplaceNode,
                reasonEnabled.ReduceControl,
                reasonEnabled.SearchProcess,
                reasonEnabled.SelectEmulator);
        }
    }

    /// <summary>
    /// Each instance supports one run of DisconnectCondition. The completion source behind
    /// BatchTask is completed with SetResult at the end of the run, and SetResult throws if it is
    /// called a second time.
    /// </summary>
    public class IconResolver : ToolboxConverter
    {
        /// <summary>
        /// Read only between task completions in the resolution loop. Callers request a stop
        /// through CancelToken.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Backs BatchTask. It completes with null once the resolution loop exits, whether through
        /// cancellation or after every host.
        /// </summary>
        private TaskCompletionSource<object> _taskCompletionSource = new TaskCompletionSource<object>();
        private readonly IEnumerable<string> _hosts;
        private readonly ViewManager _backend;
        private readonly TimeSpan _lifespan;
        private readonly string _cookie;
        /// <summary>
        /// When greater than zero, the batch uses TestStub instead of PublishReference, and
        /// HostResolver skips the address lookup. It defaults to 0.
        /// </summary>
        private readonly long _cacheTimeLeftSec;
        private string _lastStatusMessage;
        private Task _batchTask;
        private ComponentFactory _repository;
        private AssistantType _progressChanged;
        private VectorResolver _statusChanged;
        private VectorFactory _errorOccurred;
        private StoreAttribute _stageChanged;

        #region Properties

        /// <summary>
        /// BatchTask is wired to the completion source here, so callers can hold and await it
        /// before the run starts.
        /// </summary>
        public IconResolver(ComponentFactory repository,
            IEnumerable<string> records,
            ViewManager backend,
            TimeSpan lifespan,
            string cookie,
            long cacheTimeLeftSec = 0)
        {
            _repository = repository;     // set private member to the supplied repository instance
            _hosts = records;
            _backend = backend;
            _lifespan = lifespan;
            _cookie = cookie;
            _cacheTimeLeftSec = cacheTimeLeftSec;
            BatchTask = _taskCompletionSource.Task;
        }

        /// <summary>
        /// Enumerates _hosts again on each read. It is the denominator of the progress percentage
        /// and is read only after at least one task has finished, so an empty list never reaches
        /// the division.
        /// </summary>
        public int Count => _hosts.Count();

        public string LastStatusMessage
        {
            get => _lastStatusMessage;
            private set => _lastStatusMessage = value;
        }

        public Task BatchTask
        {
            get => _batchTask;
            private set => _batchTask = value;
        }

        public CancellationTokenSource CancelToken
        {
            get => _cancelToken;
            private set => _cancelToken = value;
        }

        /// <summary>
        /// The accessors are synchronized on the instance. The raising code reads the field once,
        /// either into a local or through ?.Invoke, so a handler removed on another thread cannot
        /// leave a null call.
        /// </summary>
        public event AssistantType RegisterCommand
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add => _progressChanged = (AssistantType)Delegate.Combine(_progressChanged, value);
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove => _progressChanged = (AssistantType)Delegate.Remove(_progressChanged, value);
        }

        public event VectorResolver IncreaseConnection
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add => _statusChanged = (VectorResolver)Delegate.Combine(_statusChanged, value);
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove => _statusChanged = (VectorResolver)Delegate.Remove(_statusChanged, value);
        }

        public event VectorFactory QuoteForm
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add => _errorOccurred = (VectorFactory)Delegate.Combine(_errorOccurred, value);
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove => _errorOccurred = (VectorFactory)Delegate.Remove(_errorOccurred, value);
        }

        public event StoreAttribute ShowIcon
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add => _stageChanged = (StoreAttribute)Delegate.Combine(_stageChanged, value);
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove => _stageChanged = (StoreAttribute)Delegate.Remove(_stageChanged, value);
        }

        #endregion

        /// <summary>
        /// Called from thread-pool work inside HostResolver as well as from the loop. Copying the
        /// delegate into a local before the null check keeps a concurrent unsubscribe from causing
        /// a null call.
        /// </summary>
        private void ReportStatus(string message)
        {
            LastStatusMessage = message;
            var status = _statusChanged;
            if (status == null) return;
            status(message);
        }

        /// <summary>
        /// Runs the batch over the hosts given to the constructor.
        /// </summary>
        public Task DisconnectCondition()
        {
            return DisconnectCondition(_hosts);
        }

        private async Task DisconnectCondition(IEnumerable<string> hosts)
        {
            // Collectors are only gathered while resolving. They are started after the loop, so
            // none run until every host has been handled or the run is cancelled.
            var collectors = new List<ICollector>();

            using (var hostResolver = new HostResolver(this))
            {
                // ToList forces all tasks to start at once. How many lookups actually run together
                // is governed by the limiter inside ResolveAsync.
                var tasks = hosts.Select(h => Task.Run(() => hostResolver.ResolveAsync(h))).ToList();
                // Counts every finished host, including failed ones, so the progress reaches 100
                // only when all hosts are handled.
                var progress = 0;
                while (tasks.Count > 0)
                {
                    // Cancellation is only checked between completions. A host already waiting in
                    // WhenAny is not interrupted, and hosts left over are neither reported nor
                    // turned into collectors.
                    if (_cancelToken.IsCancellationRequested) {
                        // After breaking, SetResult still runs, so BatchTask completes, and the
                        // collectors gathered so far are still started.
                        _stageChanged?.Invoke(EditorOptions.RegisterCommand(100365));
                        break;
                    }
                    // A snapshot is taken each pass because the list shrinks. The index WhenAny
                    // yields in the array is then used on the list in the same order.
                    var tasksArray = tasks.ToArray();
                    // WhenAny is awaited until some task finishes. Because of that,
                    // the await below always finds a completed task and only unwraps its result or
                    // exception.
                    var taskIndex = Array.IndexOf(tasksArray, await Task.WhenAny(tasksArray));
                    var task = tasks[taskIndex];
                    // Removing the finished task guarantees that each host is handled exactly once
                    // and that the loop ends.
                    tasks.RemoveAt(taskIndex);

                    try
                    {
                        // A failed resolution, including a HostResolutionException, is rethrown
                        // here and lands in the catch below.
                        var dataStatus = await task;
                        ICollector collector;
                        if (_cacheTimeLeftSec > 0)
                        {
                            collector = await _backend.TestStub(dataStatus.Unparsed,
                                 _cookie,
                                 _lifespan,
                                 _cacheTimeLeftSec);
                        }
                        else
                        {
                            collector = await _backend.PublishReference(dataStatus.Unparsed,
                                dataStatus.Hostname,
                                dataStatus.IPAddress,
                                _cookie,
                                _lifespan,
                                true);
                        }


                        collectors.Add(collector);
                        // Chooses the message format by whether a host name is present. Both forms
                        // show the collector's target address.
                        if (!string.IsNullOrEmpty(dataStatus.Hostname))
                        {
                            ReportStatus(string.Format(EditorOptions.RegisterCommand(100396), dataStatus.Hostname, collector.TargetHost.IPAddress));
                        }
                        else
                        {
                            ReportStatus(string.Format(EditorOptions.RegisterCommand(100439), collector.TargetHost.IPAddress));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported and the loop continues with the remaining hosts.
                        _errorOccurred?.Invoke(EditorOptions.RegisterCommand(100482) + ex.Message, ex);
                    }
                    finally
                    {
                        // Runs for success and failure alike. For example, with 3 hosts the second
                        // completion gives progress 2, so 2/3 × 100 ≈ 66.67 percent.
                        progress++;
                        var args = new ProgressChangedEventArgs
                        {
                            ProgressPercent = ((float)progress / Count) * 100
                        };

                        _progressChanged?.Invoke(args);
                    }
                }

                // Awaiting BatchTask therefore means resolution is finished, not that the
                // collectors have started.
                _taskCompletionSource.SetResult(null);
                tasks = null;
            }
            // Raised after the using block, so the limiter has already been disposed before the
            // collectors start.
            _stageChanged?.Invoke(EditorOptions.RegisterCommand(4656));
            foreach (var collector in collectors)
            {
                // Each start is guarded on its own, so one failing collector is reported and the
                // rest are still started.
                try
                {
                    collector.Start();
                }
                catch (Exception ex)
                {
                    _errorOccurred?.Invoke(EditorOptions.RegisterCommand(100517) + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Carries the host name in its message and keeps the lookup failure as the inner
        /// exception.
        /// </summary>
        private class HostResolutionException : Exception
        {
            public HostResolutionException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Lives for one run. It owns the limiter, which is released when the using block in
        /// DisconnectCondition disposes it.
        /// </summary>
        private sealed class HostResolver : IDisposable
        {
            private readonly StreamOptionsSelectionType _limiter;
            private readonly IconResolver _owner;

            public HostResolver(IconResolver owner)
            {
                _owner = owner;
                _limiter = new StreamOptionsSelectionType(EditorOptions.RegisterCommand(100306),
                    40,
                    default(TimeSpan));
            }

            public void Dispose()
            {
                ((IDisposable)_limiter).Dispose();
            }

            /// <summary>
            /// Parses the host first. When the check on the parsed address returns false, it
            /// returns an already completed task without touching the limiter. Otherwise the work
            /// is queued through the limiter.
            /// </summary>
            internal Task<QueueStream> ResolveAsync(string host)
            {
                var dataStatus = QueueStream.SaveFunction(host, true);
                if (!ActivitySelectionType.RegisterCommand(dataStatus.IPAddress))
                {
                    return Task.FromResult(dataStatus);
                }

                return _limiter.ShowIcon(() =>
                {
                    // Reported inside the limited work, so the message appears only when this
                    // host's work actually begins.
                    _owner.ReportStatus(EditorOptions.RegisterCommand(100241) + dataStatus.Hostname + EditorOptions.RegisterCommand(100262));
                    if (_owner._cacheTimeLeftSec > 0)
                    {
                        return dataStatus;
                    }
                    try
                    {
                        var ip = ToolboxInfo.QuoteForm(_owner._repository, dataStatus);
                        // Fills in the address on the same parsed object and returns that object.
                        dataStatus.IPAddress = ip;
                        return dataStatus;
                    }
                    catch (Exception ex)
                    {
                        throw new HostResolutionException(EditorOptions.RegisterCommand(100269) + dataStatus.Hostname + EditorOptions.RegisterCommand(217) + ex.Message, ex);
                    }
                });
            }
        }
    }
}
