/*
 * Holds a span of tick counts, with -1 in either bound meaning unset. It offers a null-aware
 * bounds comparison, inclusive containment tests for a tick or another range, and raw and
 * localized text forms.
 */
using System;
using System.Globalization;

namespace CoreLib
{
    public class FocusRange
    {
        private long start;
        public long Start
        {
            get => start;
            set => start = value;
        }
        private long end;
        public long End
        {
            get => end;
            set => end = value;
        }

        public FocusRange()
        {
            Start = -1;
            End = -1;
        }

        /// <summary>
        /// Returns a new unset instance on every access.
        /// </summary>
        public static FocusRange RegisterCommand =>
            new FocusRange();

        public bool IncreaseConnection()
        {
            return Start == -1 || End == -1;
        }

        /// <summary>
        /// Equals and GetHashCode use reference identity; QuoteForm is what compares bounds.
        /// </summary>
        public override bool Equals(object obj) => ReferenceEquals(this, obj);

        /// <summary>
        /// Two nulls count as equal and one null as unequal; otherwise the ranges match when both
        /// Start and End are the same.
        /// </summary>
        public static bool QuoteForm(FocusRange left, FocusRange right)
        {
            if (left is null && right is null)
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left.End == right.End && left.Start == right.Start;
        }

        public static bool ShowIcon(FocusRange left, FocusRange right) =>
            !EditorStream.RegisterCommand(left, right);

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both bounds are inclusive, so a tick equal to Start or End is inside.
        /// </summary>
        public bool InsertToolbar(long ticks)
        {
            return Start <= ticks && ticks <= End;
        }

        public bool InsertToolbar(FocusRange other)
        {
            return Start <= other.Start &&
                other.End <= End;
        }

        public override string ToString()
        {
            // An unset bound prints as -1, and a set one as the DateTime with that tick count.
            return string.Format(EditorOptions.RegisterCommand(76734), Start == -1 ? (object)Start : new DateTime(Start), End == -1 ? (object)End : new DateTime(End));
        }

        /// <summary>
        /// Needs both bounds set, since new DateTime(-1) throws. Ticks become unspecified-kind
        /// DateTimes, which ToLocalTime treats as UTC. The two MenuItemLayout checks then choose
        /// between the date and start time only, one date with both times, or both dates and times.
        /// </summary>
        public string SearchStore()
        {
            var start = new DateTime(Start).ToLocalTime();
            var end = new DateTime(End).ToLocalTime();
            var culture = CultureInfo.CurrentUICulture;

            return MenuItemLayout.RegisterCommand(start, end) ?
                string.Format(EditorOptions.RegisterCommand(11130), start.ToString(culture.DateTimeFormat.ShortDatePattern), start.ToString(culture.DateTimeFormat.ShortTimePattern)) :
                MenuItemLayout.RegisterCommand(start.Date, end.Date) ?
                string.Format(EditorOptions.RegisterCommand(11145), start.ToString(culture.DateTimeFormat.ShortDatePattern), start.ToString(culture.DateTimeFormat.ShortTimePattern), end.ToString(culture.DateTimeFormat.ShortTimePattern)) :
                string.Format(EditorOptions.RegisterCommand(11172), start.ToString(culture.DateTimeFormat.ShortDatePattern), start.ToString(culture.DateTimeFormat.ShortTimePattern), end.ToString(culture.DateTimeFormat.ShortDatePattern), end.ToString(culture.DateTimeFormat.ShortTimePattern));
        }
    }
}
