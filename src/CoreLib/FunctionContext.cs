/*
 * Caches timestamped samples for one view session and host, keeping only those inside the most
 * recently requested time window. RegisterCommand merges new samples, records the window and
 * trims. IncreaseConnection returns the samples that match a given window, and QuoteForm trims
 * both ends. All three lock on the instance, and the first two refresh LastUsedTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    internal class FunctionContext
    {
        public FunctionContext(string viewSessionID, Host host, TimeSpan bucketSize)
        {
            ViewSessionID = viewSessionID;
            Host = host;
            BucketSize = bucketSize;
        }

        public DateTime LastRequestedStartTime { get; private set; }
        public DateTime LastRequestedEndTime { get; private set; }
        public string ViewSessionID { get; private set; }
        public TimeSpan BucketSize { get; private set; }
        public Host Host { get; private set; }
        public DateTime LastUsedTime { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Keying by timestamp keeps samples sorted, and a later sample with the same timestamp
        /// replaces the earlier one.
        /// </summary>
        private SortedList<DateTime, EmulatorSite> m_Samples = new SortedList<DateTime, EmulatorSite>();

        public void RegisterCommand(DateTime startTime, DateTime endTime, IEnumerable<EmulatorSite> samples = null)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;

                if (samples != null)
                {
                    foreach (var sample in samples)
                    {
                        m_Samples[sample.Timestamp] = sample;
                    }
                }

                LastRequestedStartTime = startTime;
                LastRequestedEndTime = endTime;

                // Trimming runs after the window is stored so it uses the new bounds; the nested
                // lock is reentrant.
                QuoteForm();
            }
        }

        public List<EmulatorSite> IncreaseConnection(DateTime startTime, DateTime endTime)
        {
            lock (this)
            {
                LastUsedTime = DateTime.UtcNow;
                return m_Samples.Where(s =>
                        PcitureTable.RegisterCommand(s.Key, startTime) &&
                    DirectoryOptions.RegisterCommand(s.Key, endTime))
                    .Select(s => s.Value)
                    .ToList();
            }
        }

        public void QuoteForm()
        {
            lock (this)
            {
                // Samples are dropped from the oldest end while the check against the window start
                // holds, then from the newest end against the window end. The sorted order lets
                // each loop stop at the first sample that fails.
                while (m_Samples.Count > 0 && ResourceTable.RegisterCommand(m_Samples.Keys[0], LastRequestedStartTime))
                {
                    m_Samples.RemoveAt(0);
                }
                while (m_Samples.Count > 0 && MethodService.RegisterCommand(m_Samples.Keys.Last(), LastRequestedEndTime))
                {
                    m_Samples.RemoveAt(m_Samples.Count - 1);
                }
            }
        }
    }
}
