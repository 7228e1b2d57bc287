/*
 * Holds a list of time buckets and answers questions about their combined span: the earliest
 * start, the latest end, which bucket follows another in start order, and whether a requested
 * window overlaps any bucket. Several members lock on the instance itself, so callers that also
 * lock on it are serialized with them. ShowIcon moves bucket ends to incoming dates and sets
 * ForceUpdate when a date matches no bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public class ActivityScope : List<GroupTree>
    {
        private bool forceUpdate;
        public ActivityScope()
        {
        }

        public ActivityScope(List<GroupTree> groups)
        {
            lock (this)
            {
                foreach (var group in groups)
                {
                    this.Add(group);
                }
            }
        }

        /// <summary>
        /// Set by ShowIcon when a date matches no bucket; nothing in this class clears it.
        /// </summary>
        public bool ForceUpdate
        {
            get
            {
                return forceUpdate;
            }
            set
            {
                forceUpdate = value;
            }
        }

        private DateTime? startingPoint;
        public DateTime? StartingPoint
        {
            get { return startingPoint; }
            set { startingPoint = value; }
        }

        private DateTime? latestAggregationPoint;
        public DateTime? LatestAggregationPoint
        {
            get { return latestAggregationPoint; }
            set { latestAggregationPoint = value; }
        }

        /// <summary>
        /// Earliest AggregationStart across all buckets, or null when the list is empty; for
        /// example, starts at 09:00 and 08:00 give 08:00.
        /// </summary>
        public DateTime? RegisterCommand
        {
            get
            {
                lock (this)
                {
                    if (this.Any())
                        return this.Min(group => group.AggregationStart);

                    return default(DateTime?);
                }
            }
        }

        public DateTime? IncreaseConnection
        {
            get
            {
                lock (this)
                {
                    if (this.Any())
                        return this.Max(group => group.AggregationEnd);

                    return default(DateTime?);
                }
            }
        }

        /// <summary>
        /// Replaces the contents with the same GroupTree references that source holds, so a later
        /// edit to a bucket shows in both lists; passing this instance leaves it empty because
        /// Clear runs first.
        /// </summary>
        public void QuoteForm(ActivityScope source)
        {
            lock (this)
            {
                this.Clear();
                this.AddRange(source);
            }
        }

        public void ShowIcon(List<DateTime> dates)
        {
            lock (this)
            {
                foreach (var date in dates)
                {
                    var current = date;
                    // For each date, takes the last bucket in list order that the helper accepts
                    // for its end and that date, and moves that bucket's end to the date.
                    var matches = this.Where(group => ResourceTable.RegisterCommand(group.AggregationEnd, current));
                    var last = matches?.LastOrDefault() ?? null;
                    if (last != null)
                        last.AggregationEnd = date;
                    else
                        this.ForceUpdate = true;
                }
            }
        }

        /// <summary>
        /// Returns the bucket that follows current in start order; null when current is the last
        /// bucket or is not in the list.
        /// </summary>
        public GroupTree InsertToolbar(GroupTree current)
        {
            // OrderBy is stable, so buckets with equal starts keep their list order; IndexOf
            // compares references because GroupTree does not override Equals. Example: starts at
            // 10:00, 09:00 and 11:00, with current being the 10:00 bucket, give index 1 and return
            // the 11:00 bucket.
            var ordered = this.OrderBy(group => group.AggregationStart).ToList();
            var index = ordered.IndexOf(current);
            return index < 0 || index == ordered.Count - 1 ? null : ordered[index + 1];
        }

        public bool SearchStore(DateTime start, DateTime end)
        {
            if (this.Any())
            {
                var requestedStart = start;
                // When the helper accepts the requested start against the earliest bucket start,
                // the window is moved to begin at that earliest start.
                var earliest = this.RegisterCommand;
                if (earliest != null && ResourceTable.RegisterCommand(requestedStart, earliest.Value))
                    start = earliest.Value;
            }

            var range = new Seldevel.Common.DateTimeRange(start, end);

            // Returns false on an empty list, because Any then has nothing to test.
            return this.Any(group => group.RegisterCommand.Intersects(range));
        }
    }
}
