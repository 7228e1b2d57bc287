using System;
using System.Collections.Generic;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Bucket cache of one time graph: the buckets fetched so far keyed by their start (ticks),
    /// and the layout they were fetched for. Callers lock reasonEnabled.
    /// </summary>
    public class BitmapStack
    {
        public SortedList<long, IDataPointBucket> reasonEnabled { get; } = new SortedList<long, IDataPointBucket>();

        public int PlotPointCount { get; set; } = -1;
        public TimeSpan ViewPeriod { get; set; }
        public bool JitterEnabled { get; set; }
        public bool RouteChangesEnabled { get; set; }

        public long OldestContained => reasonEnabled.Count == 0 ? long.MinValue : reasonEnabled.Keys[0];

        public long NewestContained => reasonEnabled.Count == 0 ? long.MinValue : reasonEnabled.Keys[reasonEnabled.Count - 1];

        /// <summary>
        /// Empties the cache.
        /// </summary>
        public void RegisterCommand()
        {
            reasonEnabled.Clear();
        }

        /// <summary>
        /// The range to fetch for the view, on the point grid: the whole view (within the data)
        /// when the layout changed or nothing is cached, else the uncached part of it plus the
        /// newest cached bucket, which may still be filling. Unset when nothing is due.
        /// </summary>
        public FocusRange IncreaseConnection(TimeSpan viewPeriod, int plotPointCount, bool jitterEnabled, bool routeGraphEnabled,
            DateTime viewLeftTime, DateTime viewRightTime, DateTime oldestPossibleTime, DateTime mostRecentTime, long ticksPerPoint)
        {
            var range = new FocusRange();
            if (ticksPerPoint <= 0 || plotPointCount <= 0)
            {
                return range;
            }
            long start = Math.Max(viewLeftTime.Ticks, oldestPossibleTime.Ticks);
            long end = Math.Min(viewRightTime.Ticks, mostRecentTime.Ticks);
            bool layoutChanged = plotPointCount != PlotPointCount || viewPeriod != ViewPeriod || jitterEnabled != JitterEnabled || routeGraphEnabled != RouteChangesEnabled;
            if (!layoutChanged && reasonEnabled.Count > 0)
            {
                if (start >= OldestContained)
                {
                    start = Math.Max(start, NewestContained);
                }
                else if (end <= NewestContained)
                {
                    end = Math.Min(end, OldestContained + ticksPerPoint);
                }
            }
            if (end <= start)
            {
                return range;
            }
            range.Start = start - start % ticksPerPoint;
            range.End = end % ticksPerPoint == 0 ? end : end + ticksPerPoint - end % ticksPerPoint;
            return range;
        }
    }
}
