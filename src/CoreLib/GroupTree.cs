/*
 * Describes one aggregation bucket: its size, start and end times, completion state, a sample-set
 * end and a database path. RegisterCommand exposes the start and end as a range, while QuoteForm
 * and the IncreaseConnection setter copy or reset only the size and the two times.
 */
using System;

namespace CoreLib
{
    public class GroupTree
    {
        private TimeSpan bucketSize;
        public GroupTree()
        {
        }

        public TimeSpan BucketSize
        {
            get
            {
                return bucketSize;
            }
            set
            {
                bucketSize = value;
            }
        }

        private DateTime aggregationStart;
        public DateTime AggregationStart
        {
            get { return aggregationStart; }
            set { aggregationStart = value; }
        }

        private DateTime aggregationEnd;
        public DateTime AggregationEnd
        {
            get { return aggregationEnd; }
            set { aggregationEnd = value; }
        }

        /// <summary>
        /// Builds a new range from the current start and end on every read, so a change to either
        /// shows in the next read.
        /// </summary>
        public Seldevel.Common.DateTimeRange RegisterCommand
        {
            get
            {
                return new Seldevel.Common.DateTimeRange(this.AggregationStart, this.AggregationEnd);
            }
        }

        private bool? aggregationComplete;
        public bool? AggregationComplete
        {
            get { return aggregationComplete; }
            set { aggregationComplete = value; }
        }

        private DateTime sampleSetEnd;
        public DateTime SampleSetEnd
        {
            get { return sampleSetEnd; }
            set { sampleSetEnd = value; }
        }

        private string dataBasePath;
        public string DataBasePath
        {
            get { return dataBasePath; }
            set { dataBasePath = value; }
        }

        public bool IncreaseConnection
        {
            get
            {
                return DatabaseCollection.RegisterCommand(this.BucketSize, default(TimeSpan));
            }
            // The assigned value is not read: setting true or false resets size, start and end to
            // their defaults and leaves AggregationComplete, SampleSetEnd and DataBasePath
            // unchanged.
            set
            {
                this.BucketSize = default(TimeSpan);
                this.AggregationStart = default(DateTime);
                this.AggregationEnd = default(DateTime);
            }
        }

        /// <summary>
        /// Copies only size, start and end; completion state, sample-set end and database path keep
        /// their current values.
        /// </summary>
        public void QuoteForm(GroupTree source)
        {
            this.BucketSize = source.BucketSize;
            this.AggregationStart = source.AggregationStart;
            this.AggregationEnd = source.AggregationEnd;
        }
    }
}
