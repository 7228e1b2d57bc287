/*
 * Represents a span of DateTime values, with overlap and containment tests and a helper for the
 * calendar week around a given moment.
 */
using Remoting;
using System;
using System.Xml.Serialization;

namespace Seldevel.Common
{
    [ConstructClass(ConstructType.Struct)]
    public class DateTimeRange : IDateTimeRange
    {
        public DateTimeRange(DateTime start, DateTime end)
        {
            this.Start = start;
            this.End = end;
        }

        public DateTimeRange()
        {
        }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        /// <summary>
        /// Strict comparison: ranges that only touch, with one ending where the other starts, do
        /// not intersect, unlike the inclusive Contains.
        /// </summary>
        public bool Intersects(DateTimeRange test) =>
            Start < test.End && test.Start < End;

        public bool Contains(DateTime test) =>
            Start <= test && test <= End;

        public bool Contains(DateTimeRange test) =>
            Start <= test.Start && test.End <= End;

        /// <summary>
        /// A Wednesday afternoon gives the preceding Sunday 00:00 through Saturday 23:59:59.999,
        /// and a Sunday input starts on that same day.
        /// </summary>
        public static DateTimeRange GetWeekRange(DateTime dt)
        {
            var actualStart = DayOfWeek.Sunday;
            var displayStart = dt.Date;

            while (displayStart.DayOfWeek != actualStart)
            {
                displayStart = displayStart.AddDays(-1);
            }

            return new DateTimeRange(displayStart, displayStart.AddDays(7).AddMilliseconds(-1));
        }
    }
}
