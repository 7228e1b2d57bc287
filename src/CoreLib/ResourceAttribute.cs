using System;
using System.Collections.Generic;
using System.Threading;
using Priority_Queue;

namespace CoreLib
{
    /// <summary>
    /// Cache whose entries expire by last-access time; RegisterCommand is called by the timer poll.
    /// </summary>
    public class ResourceAttribute<TKey, TValue> : EditorResolver
    {
        private readonly TimeSpan maxAge;
        private readonly SimplePriorityQueue<TKey, DateTimeOffset> queue;
        private readonly Dictionary<TKey, TValue> items;
        private readonly ReaderWriterLockSlim cacheLock;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="maxAge">The max age of objects maintained in the cache.</param>
        public ResourceAttribute(TimeSpan maxAge)
        {
            cacheLock = new ReaderWriterLockSlim();
            items = new Dictionary<TKey, TValue>();
            this.maxAge = maxAge;
            queue = new SimplePriorityQueue<TKey, DateTimeOffset>();
        }

        /// <summary>
        /// Get an item from cache, or execute the delegate to create it 
        /// and enqueue what we did.
        /// </summary>
        /// <param name="key">The key of the object to get from the cache</param>
        /// <param name="create">The delegate to invoke to create the object 
        /// if it doesn't already exist in the cache.
        /// </param>
        /// <param name="update">The delegate to invoke to update the object 
        /// if it already exists in the cache.
        /// </param>
        public TValue IncreaseConnection(TKey key, Func<TKey, TValue> create, Func<TKey, TValue, TValue> update)
        {
            // The WriteLock deals with both write AND read
            cacheLock.EnterWriteLock();
            try
            {
                // An update also renews the entry's timestamp, which pushes its expiry back.
                if (items.TryGetValue(key, out TValue obj))
                {
                    obj = update(key, obj);
                    items[key] = obj;
                    queue.UpdatePriority(key, DateTimeOffset.UtcNow);
                }
                else
                {
                    obj = create(key);
                    items.Add(key, obj);
                    // Keys are ordered by timestamp, so the oldest entry is always at the front of
                    // the queue.
                    queue.Enqueue(key, DateTimeOffset.UtcNow);
                }

                return obj;
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Remove all the entries from the cache (both stale and active)
        /// </summary>
        public void QuoteForm()
        {
            cacheLock.EnterWriteLock();
            try
            {
                queue.Clear();
                items.Clear();
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Purges the entries older than the max age
        /// </summary>
        public void RegisterCommand()
        {
            // WriteLock = write and read
            cacheLock.EnterWriteLock();
            try
            {
                // With maxAge of 5 minutes, entries last touched more than 5 minutes ago are
                // removed.
                var expires = DateTimeOffset.UtcNow.Subtract(maxAge);
                // Stops at the first entry that is still fresh; every entry behind it is newer.
                while ((queue.Count > 0) && (queue.GetPriority(queue.First) < expires))
                {
                    var obj = queue.Dequeue();
                    _ = items.Remove(obj);
                }
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }
    }
}
