/*
 * Builds the tick labels for a horizontal time axis. SearchStore reads the visible period and
 * right edge from a ProcessTrace and picks a rounded tick interval from the pixel scale. It then
 * walks the tick times across the view. Each label comes from a SelectionManager cache keyed by
 * tick time, or is built by InsertToolbar, which formats the text through ShowIcon and measures
 * its parts with a caller-supplied function. Labels that are too wide for the tick spacing, or
 * that would overlap the previous shown label, are hidden, and only the shown ones are returned,
 * in left-to-right order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using CoreLib;
using System.Globalization;
namespace CoreLib
{
    /// <summary>
    /// Caches built labels by tick time; ForTimeSpan and RegisterCommand lock the same dictionary
    /// object.
    /// </summary>
    public class SelectionManager
    {
        /// <summary>
        /// Keyed by DateTime.Ticks, so times with equal ticks but a different Kind share one entry.
        /// </summary>
        Dictionary<Int64, ServerList> cache;
        TimeSpan interval = TimeSpan.Zero;

        public SelectionManager()
        {
            this.cache = new Dictionary<long, ServerList>(100);
        }

        public TimeSpan ForTimeSpan
        {
            set { 
                // The interval is stored and the cache emptied only when
                // DatabaseCollection.RegisterCommand returns true for the old and new values;
                // otherwise cached labels survive the change.
                if(DatabaseCollection.RegisterCommand(this.interval,value)){
                    lock(cache){
                        this.interval = value;
                        this.cache.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached label for this time if its HasDate matches; otherwise builds one with
        /// the factory and stores it, replacing a mismatched entry. The factory runs while the lock
        /// is held, so other callers wait for it.
        /// </summary>
        public ServerList RegisterCommand(DateTime time, bool hasDate , Func<ServerList> factory)
        {
            ServerList fileData;
            lock(this.cache)
            {
                if (this.cache.TryGetValue(time.Ticks, out fileData))
                {
                    if (fileData.HasDate == hasDate)
                        return fileData;
                    else
                    {
                        ServerList newStyle = factory();
                        this.cache[time.Ticks] = newStyle;
                        return newStyle ;
                    }
                }
                else
                {
                    ServerList data= factory();
                    this.cache.Add(time.Ticks, data);
                    return data;
                }
            }
        }
    }
    /// <summary>
    /// One axis label: its text, measured width, anchor offset, position and visibility. Instances
    /// live in the cache and are mutated on every layout pass.
    /// </summary>
    public class ServerList
    {
        string label;

        public string Label
        {
            get { return this.label; }
            set { this.label = value; }
        }
        double x;

        public double X
        {
            get { return this.x; }
            set { this.x = value; }
        }
        double markOffset;

        /// <summary>
        /// Distance from the label's left edge to the point that is placed exactly on the tick.
        /// </summary>
        public double MarkOffset
        {
            get { return this.markOffset; }
            set { this.markOffset = value; }
        }
        double width;

        public double Width
        {
            get { return this.width; }
            set { this.width = value; }
        }
        bool hasDate;

        public bool HasDate
        {
            get { return this.hasDate; }
            set { this.hasDate = value; }
        }
        bool isShowing;

        public bool IsShowing
        {
            get { return this.isShowing; }
            set { this.isShowing = value; }
        }
    }
    public class ConditionStack
    {
        SelectionManager cache;

        ProcessTrace processList;

        /// <summary>
        /// A label split into two parts around a separator, so that the separator can be centred on
        /// the tick.
        /// </summary>
        public class ToolbarManager
        {
            string first;

            public string First
            {
                get { return this.first; }
                set { this.first = value; }
            }

            string last;

            public string Last
            {
                get { return this.last; }
                set { this.last = value; }
            }

            string separator;

            public string Separator
            {
                get { return this.separator; }
                set { this.separator = value; }
            }

            public override string ToString()
            {
                return First + Separator + Last;
            }

            /// <summary>
            /// A null label throws NullReferenceException here, because ToString is called on it.
            /// </summary>
            public static implicit operator string(ToolbarManager label)
            {
                return label.ToString();
            }

            // The conversion as callers name it.
            public static string RegisterCommand(ToolbarManager label) => label;
        }

        public ConditionStack(ProcessTrace processList, SelectionManager cache)
        {
            this.processList = processList;
            this.cache = cache;
        }

        /// <summary>
        /// Turns the time covered by 40 pixels into the next larger step of a fixed ladder. For
        /// example, 1e7 ticks per pixel gives 40 seconds, which becomes 1 minute.
        /// </summary>
        private TimeSpan GetFormatInterval(double ticksPerPixel)
        {
            TimeSpan interval = TimeSpan.FromTicks((long)(ticksPerPixel * 40));
            if (interval.TotalSeconds <= 5)
                return TimeSpan.FromSeconds(5);
            if (interval.TotalSeconds <= 10)
                return TimeSpan.FromSeconds(10);
            if (interval.TotalSeconds <= 15)
                return TimeSpan.FromSeconds(15);

            if (interval.TotalMinutes <= 1)
                return TimeSpan.FromMinutes(1);
            if (interval.TotalMinutes <= 2)
                return TimeSpan.FromMinutes(2);
            if (interval.TotalMinutes <= 5)
                return TimeSpan.FromMinutes(5);
            if (interval.TotalMinutes <= 10)
                return TimeSpan.FromMinutes(10);
            if (interval.TotalMinutes <= 15)
                return TimeSpan.FromMinutes(15);
            if (interval.TotalMinutes <= 30)
                return TimeSpan.FromMinutes(30);
            if (interval.TotalMinutes <= 60)
                return TimeSpan.FromMinutes(60);

            if (interval.TotalHours <= 2)
                return TimeSpan.FromHours(2);
            if (interval.TotalHours <= 3)
                return TimeSpan.FromHours(3);
            if (interval.TotalHours <= 4)
                return TimeSpan.FromHours(4);
            if (interval.TotalHours <= 6)
                return TimeSpan.FromHours(6);
            if (interval.TotalHours <= 12)
                return TimeSpan.FromHours(12);
            if (interval.TotalHours <= 24)
                return TimeSpan.FromHours(24);
            if (interval.TotalHours <= 36)
                return TimeSpan.FromHours(36);

            // Above 36 hours the step is rounded up to whole hours, so 50.2 hours becomes 51.
            return TimeSpan.FromHours(Math.Ceiling(interval.TotalHours));
        }

        static string timeSeparator;
        private static string TimeSeperator
        {
            get
            {
                // Computed once per process from the current UI culture and never refreshed. There
                // is no lock, so two threads may both compute it, but they get the same value.
                if (ConditionStack.timeSeparator == null)
                {
                    DateTime now = DateTime.Now;
                    // Picks one of two separator strings, depending on whether the current time,
                    // formatted with a fixed pattern, contains the first one.
                    ConditionStack.timeSeparator = now.ToString(EditorOptions.RegisterCommand(3610), CultureInfo.CurrentUICulture).Contains(EditorOptions.RegisterCommand(3613)) ? EditorOptions.RegisterCommand(3613) : EditorOptions.RegisterCommand(752);
                }
                return ConditionStack.timeSeparator;
            }
        }

        /// <summary>
        /// Formats only the time of day, with or without seconds, and splits it at the first time
        /// separator so the label can be anchored there.
        /// </summary>
        public static ToolbarManager IncreaseConnection(DateTime time, bool withSeconds)
        {
            string format;
            CultureInfo culture = CultureInfo.CurrentCulture;
            if (withSeconds)
                format = culture.DateTimeFormat.LongTimePattern;
            else
                format = culture.DateTimeFormat.ShortTimePattern;

            // Rewrites the culture's pattern through fixed substitutions before formatting; the
            // last substitution removes a string entirely.
            format = format.Replace(EditorOptions.RegisterCommand(3616), EditorOptions.RegisterCommand(3621)).Replace(EditorOptions.RegisterCommand(3624), EditorOptions.RegisterCommand(3629)).Replace(EditorOptions.RegisterCommand(3632), EditorOptions.RegisterCommand(3610)).Replace(EditorOptions.RegisterCommand(1743), String.Empty);

            string combined = time.ToString(format, culture).ToLowerInvariant();

            // At most two parts, so later separators stay inside the last part; with no separator,
            // the whole text becomes First.
            string[] tuple = combined.Split(new[] { TimeSeperator }, 2, StringSplitOptions.None);
            if (tuple.Length == 1)
            {
                return new ToolbarManager { First = combined, Last = String.Empty, Separator = String.Empty };
            }
            else
            {
                return new ToolbarManager { First = tuple[0], Last = tuple[1], Separator = TimeSeperator };
            }
        }

        public static string QuoteForm(DateTime date)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            return date.ToString(culture.DateTimeFormat.ShortDatePattern, culture);
        }

        /// <summary>
        /// Builds the full label for a tick, with the date as a leading part when withDate is set.
        /// </summary>
        public static ToolbarManager ShowIcon(DateTime time, bool withDate, bool withSeconds)
        {
            ToolbarManager timePart = IncreaseConnection(time, withSeconds);

            ToolbarManager combined = new ToolbarManager();
            if (withDate)
            {
                combined.First = QuoteForm(time);
                combined.Separator = EditorOptions.RegisterCommand(1743);
                // With a date, the anchor falls between the date and the time, and the time is
                // rejoined into the last part.
                combined.Last = timePart.First + EditorOptions.RegisterCommand(3613) + timePart.Last;
            }
            else
            {
                combined.First = timePart.First;
                // This separator replaces whatever IncreaseConnection split on, and it is set even
                // when no split happened.
                combined.Separator = EditorOptions.RegisterCommand(3613);
                combined.Last = timePart.Last;
            }

            return combined;
        }

        /// <summary>
        /// Builds and measures a new label; only called when the cache has no matching entry.
        /// </summary>
        private ServerList InsertToolbar(DateTime time, bool withSeconds ,bool withDate , Func<string, double> measure)
        {
            ServerList toInsert = new ServerList
            {
                HasDate = withDate
            };
                
            ToolbarManager combined = ShowIcon(time,withDate,withSeconds);

            double widthFirst = measure(combined.First);
            double widthLast = measure(combined.Last);
            double widthSep = measure(combined.Separator);

            toInsert.Label = combined;
            // The anchor is the middle of the separator: First 20, separator 4 and Last 16 give an
            // offset of 22 and a width of 48, including 8 pixels of padding.
            toInsert.MarkOffset = widthFirst + widthSep / 2;
            toInsert.Width = widthFirst + widthSep + widthLast + 8;

            return toInsert;
        }

        /// <summary>
        /// Lays out the visible tick labels for a view that is width pixels wide. It returns an
        /// empty array when the view or the tick times are not usable.
        /// </summary>
        public ServerList[] SearchStore(Func<string, double> measure, int width)
        {
            if (processList.ViewPeriod == TimeSpan.Zero || processList.ViewRightTime == DateTime.MaxValue || processList.ViewRightTime == DateTime.MinValue || width == 0)
            {
                return new ServerList[0];
            }
            // This is long division before conversion to double: 10 minutes (6e9 ticks) over 600
            // pixels gives 1e7 ticks per pixel.
            double ticksPerPixel = processList.ViewPeriod.Ticks / width;

            TimeSpan formatInterval = GetFormatInterval(ticksPerPixel);
            this.cache.ForTimeSpan = formatInterval;

            // Pixels between neighbouring ticks; with a 1-minute interval at 1e7 ticks per pixel,
            // this is 60.
            int maxWidth = (int)(formatInterval.Ticks / ticksPerPixel);

            // The number of slots is the intervals in view plus six, covering ticks that lie
            // partly outside both edges; for 10 one-minute intervals this is 16.
            long amount = (processList.ViewPeriod.Ticks / formatInterval.Ticks) + 3;
            amount += 3;

            ServerList[] elements = new ServerList[amount];
            DateTime lastX = processList.ViewRightTime.ToLocalTime();
            // The left edge is floored to an interval boundary and moved one interval on, so
            // startX is the first boundary after that edge.
            DateTime startX = new DateTime((lastX.Ticks - processList.ViewPeriod.Ticks) / formatInterval.Ticks * formatInterval.Ticks + formatInterval.Ticks);
            if (startX == DateTime.MinValue || startX ==DateTime.MaxValue)
            {
                return new ServerList[0];
            }
            bool hasSeconds = formatInterval.TotalMinutes < 1.0;
            double lastPos = double.MinValue;
            int index = 0;
            // Starting at -2 includes the two boundaries before startX, so labels hanging in from
            // the left edge are laid out too.
            for (int i = -2; i < amount-2; i++)
            {
                DateTime curX = startX.AddTicks(i * formatInterval.Ticks);
                if (curX == DateTime.MaxValue || curX ==DateTime.MinValue)
                {
                    return new ServerList[0];
                }
                // The offset from the right edge is converted to pixels, so that ViewRightTime
                // lands at x = width.
                float pos = (float)((curX.Subtract(lastX).Ticks / ticksPerPixel)) + width;
                var showDate = DirectoryOptions.RegisterCommand(curX.AddDays(1), DateTime.Now);

                ServerList element = this.cache.RegisterCommand(curX, showDate, () => InsertToolbar(curX, hasSeconds , showDate , measure));
                // Reset each pass, because a cached instance may have been hidden last time;
                // returned elements are these shared instances, so a later call overwrites their X
                // and IsShowing.
                element.IsShowing = true;
                element.X = pos - element.MarkOffset;

                // A label wider than the tick spacing is kept only on ticks whose index is a
                // multiple of (int)(Width / maxWidth + 1). A width of 130 with a spacing of 60
                // gives 3, so every third tick is kept; a spacing of 0 hides the label outright.
                if (element.Width > maxWidth)
                {
                    if (maxWidth == 0)
                    {
                        element.IsShowing = false;
                    }
                    else if (((long)Math.Round((double)(curX.Ticks / formatInterval.Ticks))) % (int)((element.Width / maxWidth) + 1) != 0)
                    {
                        element.IsShowing = false;
                    }
                }
                // lastPos is the right edge of the previous shown label, so any overlap or
                // touching hides this one.
                if (element.X <= lastPos)
                {
                    element.IsShowing = false;
                }

                if (element.IsShowing)
                {
                    lastPos = element.X + element.Width;
                    elements[index] = element;
                    index++;
                }
            }
            // Trims the unused slots so the array holds only the shown labels, in left-to-right
            // order.
            Array.Resize(ref elements, index);
            return elements;
        }
    }
}
