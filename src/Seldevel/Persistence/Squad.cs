/*
 * Describes one session group: its IDs, creation time, description and running flag. It derives
 * whether the group may be deleted, whether its description is a default one and whether it is a
 * remoting group.
 */
using System;
using System.Text.RegularExpressions;
using Remoting;
using CoreLib;

namespace Seldevel.Persistence
{
    /// <summary>
    /// セッショングループに関する情報を読み取ります。
    /// </summary>
    [ConstructClass(ConstructType.Persistence)]
    public class Squad : ISquad
    {
        /// <summary>
        /// 条件を定数化
        /// </summary>
        static readonly Regex _defaultDescriptionRegex = new Regex(EditorOptions.LookupTarget);

        public Squad() { }

        public int DbID { get; set; }
        public Guid Guid { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public string Description { get; set; }
        public bool IsCurrentlyRunning { get; set; }

        /// <summary>
        /// A group that is running can never be deleted.
        /// </summary>
        public bool Deletable { get { return !IsCurrentlyRunning; } }

        public bool IsNewlyCreated { get; set; }

        public bool HasDefaultDescription
        {
            get
            {
                // Regex.IsMatch throws ArgumentNullException on null, so Description must be set
                // before this is read.
                return _defaultDescriptionRegex.IsMatch(Description) || Description.StartsWith(EditorOptions.illmo);
            }

        }

        /// <summary>
        /// リモーティング用のセッショングループであるか？
        /// </summary>
        public bool IsSentinelSquad { get { return Description.Like(EditorOptions.mainVertex); } }


    }
}
