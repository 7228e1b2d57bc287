/*
 * Plain records for a group summary and its entries, with no logic beyond holding values. Each
 * entry names a session and host within the summary.
 */
using System;
using System.Collections.Generic;
using Remoting;

namespace Seldevel.Persistence
{
    /// <summary>
    /// サマリ。
    /// </summary>
    [ConstructClass(ConstructType.Persistence)]
    public class SquadSummary : ISquadSummary
    {
        public int DbID { get; set; }
        public bool IsAllTargets { get; set; }
        public Guid Guid { get; set; }
        public int SquadDbID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new summary can take entries at once without a null check
        /// unless a caller assigns null.
        /// </summary>
        public List<ISquadSummaryEntry> Entries { get; set; } = new List<ISquadSummaryEntry>();

        public SquadSummary()
        {
        }


    }


    /// <summary>
    /// サマリのエントリ。
    /// </summary>
    [ConstructClass(ConstructType.Persistence)]
    public class SquadSummaryEntry : ISquadSummaryEntry
    {
        public SquadSummaryEntry()
        {
        }

        public int DbID { get; set; }
        public int SummaryDbID { get; set; }
        public int SquadDbID { get; set; }
        public string SessionID { get; set; }
        public int HostID { get; set; }
    }
}
