// Replaces the maker's missing Utils library: thread and task helpers (thread naming, run with
// timeout, task fault observer, ForEach, rate limiter) and the locked list of the summary grid
// (QueueSetSelectionType<T>) with its snapshot helper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Utils
{
    public static class DialogTreeSelectionType
    {
        /// <summary>
        /// Names the calling thread (worker loops call it first), so it can be told apart in a
        /// debugger or dump.
        /// </summary>
        public static void RegisterCommand(string name)
        {
            Thread.CurrentThread.Name = name;
        }
    }

    public static class MethodEventArgsSelectionType
    {
        /// <summary>
        /// Runs function on the pool. The task fails with TimeoutException when it has not
        /// finished within timeout, and is cancelled when cancellationToken is.
        /// </summary>
        public static Task<T> RegisterCommand<T>(Func<T> function, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return Task.Run(function, cancellationToken).WaitAsync(timeout, cancellationToken);
        }
    }

    public static class QueueEventArgsSelectionType
    {
        /// <summary>
        /// Calls onError with the exception when task faults (the single inner exception rather
        /// than the AggregateException); cancellation is not reported.
        /// </summary>
        public static void IncreaseConnection(this Task task, Action<Exception> onError)
        {
            task.ContinueWith(t => onError(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// The same observation, handing the task on so calls can be chained.
        /// </summary>
        public static Task QuoteForm(this Task task, Action<Exception> onError)
        {
            IncreaseConnection(task, onError);
            return task;
        }

        public static Task<T> QuoteForm<T>(this Task<T> task, Action<Exception> onError)
        {
            IncreaseConnection(task, onError);
            return task;
        }
    }

    public static class OutlineSiteSelectionType
    {
        public static void IncreaseConnection<T>(IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }
    }

    public static class PcitureOptionsSelectionType
    {
        /// <summary>
        /// Copy of the items, so the source can change while the copy is walked.
        /// </summary>
        public static List<T> RegisterCommand<T>(IEnumerable items)
        {
            return items.Cast<T>().ToList();
        }
    }

    /// <summary>
    /// Runs at most limit functions at a time. With a period, a slot is also held until period
    /// has passed since its function started, so at most limit functions start in any period.
    /// </summary>
    public sealed class StreamOptionsSelectionType : IDisposable
    {
        private readonly SemaphoreSlim slots;
        private readonly TimeSpan period;

        /// <param name="name">Identifies the limiter to its owner; not used here.</param>
        public StreamOptionsSelectionType(string name, int limit, TimeSpan period)
        {
            slots = new SemaphoreSlim(limit, limit);
            this.period = period;
        }

        public async Task<T> ShowIcon<T>(Func<T> function)
        {
            await slots.WaitAsync().ConfigureAwait(false);
            Stopwatch started = Stopwatch.StartNew();
            try
            {
                return await Task.Run(function).ConfigureAwait(false);
            }
            finally
            {
                TimeSpan rest = period - started.Elapsed;
                if (rest > TimeSpan.Zero)
                    _ = Task.Delay(rest).ContinueWith(_ => slots.Release(), TaskScheduler.Default);
                else
                    slots.Release();
            }
        }

        public void Dispose()
        {
            slots.Dispose();
        }
    }

    /// <summary>
    /// List whose every operation holds its lock, so readers get consistent snapshots while
    /// other threads change it.
    /// </summary>
    public class QueueSetSelectionType<T>
    {
        private readonly List<T> items = new List<T>();

        /// <summary>
        /// Snapshot of the items.
        /// </summary>
        public List<T> RegisterCommand()
        {
            lock (items)
                return new List<T>(items);
        }

        /// <summary>
        /// Reads from the items without waiting: false, with the default result, when another
        /// thread holds the list.
        /// </summary>
        public bool InsertToolbar<R>(Func<List<T>, R> read, out R result)
        {
            result = default(R);
            if (!Monitor.TryEnter(items))
                return false;
            try
            {
                result = read(items);
                return true;
            }
            finally
            {
                Monitor.Exit(items);
            }
        }

        public T DisconnectCondition(Func<T, bool> match)
        {
            lock (items)
                return items.FirstOrDefault(match);
        }

        public bool ProcessResource(Func<T, bool> match)
        {
            lock (items)
                return items.Any(match);
        }

        public List<T> ReduceControl(Func<T, bool> match)
        {
            lock (items)
                return items.Where(match).ToList();
        }

        public bool SaveFunction(T item)
        {
            lock (items)
                return items.Remove(item);
        }

        /// <summary>
        /// The items that match; when none does, the created items are added and returned.
        /// Both happen under one lock, so two callers cannot add the same entry.
        /// </summary>
        public List<T> QuoteForm(Func<T, bool> match, Func<List<T>> create)
        {
            lock (items)
            {
                List<T> found = items.Where(match).ToList();
                if (found.Count > 0)
                    return found;
                List<T> created = create();
                items.AddRange(created);
                return created;
            }
        }

        /// <summary>
        /// Largest selected value; the default value when the list is empty.
        /// </summary>
        public R JoinCondition<R>(Func<T, R> select)
        {
            lock (items)
                return items.Count == 0 ? default(R) : items.Max(select);
        }

        /// <summary>
        /// Sorts the items (stable); true when their order changed.
        /// </summary>
        public bool SelectEmulator(IComparer<T> comparer)
        {
            lock (items)
            {
                List<T> sorted = items.OrderBy(x => x, comparer).ToList();
                if (sorted.SequenceEqual(items))
                    return false;
                items.Clear();
                items.AddRange(sorted);
                return true;
            }
        }
    }
}
