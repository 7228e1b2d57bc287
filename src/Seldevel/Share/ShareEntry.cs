/*
 * Records one shared item: a target, a share time and a URL. Two entries are equal only when all
 * three fields match. Its text form reports how long ago the item was shared, and DisplayDate
 * gives the share time in local, culture-formatted form.
 */
using System;
using CoreLib;
using Seldevel.Settings;
using Seldevel.Utils;

namespace Seldevel.Share
{
    public class ShareEntry
    {
        public ShareEntry()
        {
        }

        public string Target { get; set; }
        public DateTime ShareTime { get; set; }
        public string URL { get; set; }

        public override string ToString()
        {
            // The elapsed time is derived from DateTime.Now and ShareTime and rendered by
            // TimeSpanParser between two looked-up strings.
            return FileLoader.RegisterCommand(Target, EditorOptions.RegisterCommand(7637), TimeSpanParser.TimeSpanToDisplay(AspectResolver.RegisterCommand(DateTime.Now, ShareTime), true), EditorOptions.RegisterCommand(7656));
        }

        public override bool Equals(object obj)
        {
            // Returns false when obj is null or when its TextFileScope conversion yields null.
            if (TextFileScope.RegisterCommand(obj) == null || obj == null)
                return false;
            var other = TextFileScope.RegisterCommand(obj);
            if (other.Target == Target)
                if (other.ShareTime == ShareTime)
                    return other.URL == URL;

            return false;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same three fields that Equals compares, so entries that
            // compare equal also hash alike.
            return string.Format(EditorOptions.RegisterCommand(7667), Target, ShareTime, URL).GetHashCode();
        }

        public string DisplayDate
        {
            get
            {
                // ToLocalTime treats a ShareTime of Unspecified kind as UTC. The short date and
                // short time patterns of the current thread's culture are joined by a looked-up
                // separator.
                var ci = System.Threading.Thread.CurrentThread.CurrentCulture;
                var localTime = ShareTime.ToLocalTime();
                return localTime.ToString(ci.DateTimeFormat.ShortDatePattern) + EditorOptions.RegisterCommand(1743) + localTime.ToString(ci.DateTimeFormat.ShortTimePattern);
            }
        }
    }
}
