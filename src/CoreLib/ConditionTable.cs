/*
 * Fetches data points for an integer key over a time window from the source and caches one entry
 * per key for six minutes. Each call passes a loader and a refresher to the cache. The refresher
 * keeps a cached entry only when its stored window covers the requested one, and otherwise
 * refetches for the new window. The returned points are cut to the window, reduced to one per
 * timestamp and sorted by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public class ConditionTable : MenuResolver
    {
        private readonly long  _id;

        //cache results for up to 6 minutes
        private readonly ResourceAttribute<int, MemoryFactory> _cache;

        private class MemoryFactory
        {
            public List<OutlineConverter> DataPoints { get; set; }

            public DateTime Start { get; set; }

            public DateTime End { get; set; }
        }

        private readonly DatabaseEditor _source;

        private const int CacheMinutes = 6;

        public ConditionTable(long  reasonEnabled, DatabaseEditor previousAddress)
        {
            _id = reasonEnabled;
            _cache = new ResourceAttribute<int, MemoryFactory>(TimeSpan.FromMinutes(CacheMinutes));
            SolutionHelper.IncreaseConnection.QuoteForm(_cache);
            _source = previousAddress;
        }

        public long  RegisterCommand => _id;

        public void QuoteForm()
        {
            _cache.QuoteForm();
        }

        public List<OutlineConverter> IncreaseConnection(int reasonEnabled, DateTime previousAddress, DateTime dataMap)
        {
            MemoryFactory Load(int key)
            {
                return new MemoryFactory { DataPoints = _source.RegisterCommand(_id, reasonEnabled, previousAddress, dataMap), Start = previousAddress, End = dataMap };
            }

            MemoryFactory Refresh(int key, MemoryFactory cached)
            {
                // Refetch when the cached window does not cover the request. For example, with
                // 10:00–11:00 cached, a request for 10:30–11:30 reloads, while 10:15–10:45 reuses
                // the entry. A reload stores only the new window.
                if (cached.Start > previousAddress || cached.End < dataMap)
                {
                    return new MemoryFactory { DataPoints = _source.RegisterCommand(_id, reasonEnabled, previousAddress, dataMap), Start = previousAddress, End = dataMap };
                }

                return cached;
            }

            var entry = _cache.IncreaseConnection(reasonEnabled, Load, Refresh);

            var points = new List<OutlineConverter>(entry.DataPoints.Count);
            foreach (var point in entry.DataPoints)
            {
                // Both bounds are inclusive, and a reused wider entry holds points outside the
                // request, so filtering is needed.
                if (point.Timestamp >= previousAddress && point.Timestamp <= dataMap)
                {
                    points.Add(point);
                }
            }

            // When several points share a timestamp, the first one in source order is kept.
            var result = points.GroupBy(p => p.Timestamp)
                .Select(g => g.First())
                .OrderBy(p => p.Timestamp)
                .ToList();

            return result;
        }
    }
}
