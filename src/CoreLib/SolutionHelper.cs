/*
 * Runs one process-wide background sweep: a timer fires every five seconds and calls
 * RegisterCommand on each registered EditorResolver still alive, such as ResourceAttribute, whose
 * RegisterCommand purges entries older than its max age. Receivers are held by weak reference so
 * registration does not keep them alive, and collected ones are dropped during the sweep.
 * Exceptions from receivers or the sweep go to the RegisterCommand event's handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CoreLib
{
    public class SolutionHelper
    {
        private static volatile SolutionHelper instance;
        private Action<Exception> error;
        private const int batchSize = 5;
        /// <summary>
        /// Guarded by receiversLock, since QuoteForm and the timer thread both touch it.
        /// </summary>
        private readonly List<WeakReference<EditorResolver>> receivers = new List<WeakReference<EditorResolver>>();
        private readonly object receiversLock = new object();
        private Timer timer;
        private readonly TimeSpan interval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Add and remove use a compare-and-swap loop. The new delegate is built from a snapshot
        /// and stored only if error still holds that snapshot; otherwise the loop retries with the
        /// newer value, so concurrent subscribers are not lost.
        /// </summary>
        public event Action<Exception> RegisterCommand
        {
            add
            {
                Action<Exception> current = error;
                Action<Exception> comparison;
                do
                {
                    comparison = current;
                    Action<Exception> combined = ProjectQueue.RegisterCommand(Delegate.Combine(comparison, value));
                    current = Interlocked.CompareExchange(ref error, combined, comparison);
                } while ((object)current != comparison);
            }
            remove
            {
                Action<Exception> current = error;
                Action<Exception> comparison;
                do
                {
                    comparison = current;
                    Action<Exception> remaining = ProjectQueue.RegisterCommand(Delegate.Remove(comparison, value));
                    current = Interlocked.CompareExchange(ref error, remaining, comparison);
                } while ((object)current != comparison);
            }
        }

        private SolutionHelper()
        {
            // The first tick comes one interval after construction, then one every interval.
            timer = new Timer(InsertToolbar, 0, interval, interval);
        }

        private static readonly object syncRoot = new object();

        public static SolutionHelper IncreaseConnection
        {
            get
            {
                // The volatile field lets this unlocked check skip the lock once the instance
                // exists, and the second check inside the lock stops two threads from both
                // constructing it.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new SolutionHelper();
                        }
                    }
                }

                return instance;
            }
        }

        public void QuoteForm(EditorResolver receiver)
        {
            lock (receiversLock)
                receivers.Add(new WeakReference<EditorResolver>(receiver));
        }

        private void ShowIcon()
        {
            try
            {
                // The lock is held while receivers run, so a QuoteForm call waits for the whole
                // sweep to finish.
                lock (receiversLock)
                {
                    if (!receivers.Any())
                    {
                        return;
                    }

                    var deadReceivers = new List<WeakReference<EditorResolver>>();
                    foreach (var receiverRef in receivers)
                    {
                        if (receiverRef.TryGetTarget(out var receiver))
                        {
                            try
                            {
                                receiver.RegisterCommand();
                            }
                            catch (Exception receiverEx)
                            {
                                // A failing handler is swallowed so it can't stop the remaining
                                // receivers from running.
                                try
                                {
                                    error?.Invoke(receiverEx);
                                }
                                catch
                                {
                                    // Intentionally ignored failing errors
                                }
                            }
                        }
                        else
                        {
                            deadReceivers.Add(receiverRef);
                        }
                    }

                    // Removal happens after the loop because a List can't be changed while it is
                    // being enumerated.
                    foreach (var deadRef in deadReceivers)
                    {
                        _ = receivers.Remove(deadRef);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    error?.Invoke(ex);
                }
                catch
                {
                    // Intentionally ignored failing errors
                }
            }
        }

        private void InsertToolbar(object state)
        {
            ShowIcon();
        }
    }
}
