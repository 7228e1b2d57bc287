/*
 * Shape of the JSON store: the latest bundle per stack-trace hash, plus every occurrence time per
 * hash.
 */
using System;
using System.Collections.Generic;

namespace Seldevel.ExceptionManagement
{
    public class ExceptionLogState
    {
        public List<ExceptionBundle> Bundles { get; set; } = new List<ExceptionBundle>();

        public List<ExceptionOccurrence> Occurrences { get; set; } = new List<ExceptionOccurrence>();
    }
    public class  ExceptionOccurrence
    {
        public List<DateTime> OccurrenceTimestamps { get; set; } = new List<DateTime>();

        /// <summary>
        /// Matched against ExceptionBundle.StackTraceHash when merging.
        /// </summary>
        public string ExceptionHash { get; set; }
    }
}
