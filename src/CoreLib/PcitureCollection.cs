/*
 * Maps each string key to one lock object, created on first lookup.
 */
using System.Collections.Concurrent;

namespace CoreLib
{
    internal class PcitureCollection
    {
        private readonly ConcurrentDictionary<string, object> locks = new ConcurrentDictionary<string, object>();

        public PcitureCollection()
        { }

        /// <summary>
        /// Concurrent first lookups of a key all receive the same stored object.
        /// </summary>
        public object this[string key] =>
            this.locks.GetOrAdd(key, _ => new object());
    }
}
