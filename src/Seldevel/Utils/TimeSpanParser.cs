using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Seldevel.Utils
{
	/// <summary>
	/// Time spans as text for people and scripts: "1 hour 30 minutes", "+60 seconds", "90s",
	/// "1h30m". TimeSpanFromString reads what TimeSpanToDisplay writes.
	/// </summary>
	public static class TimeSpanParser
	{
		private static readonly (string Singular, string Plural, TimeSpan Unit)[] DisplayUnits =
		{
			("day", "days", TimeSpan.FromDays(1)),
			("hour", "hours", TimeSpan.FromHours(1)),
			("minute", "minutes", TimeSpan.FromMinutes(1)),
			("second", "seconds", TimeSpan.FromSeconds(1)),
			("millisecond", "milliseconds", TimeSpan.FromMilliseconds(1)),
		};

		private static readonly Dictionary<string, TimeSpan> ParseUnits = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase)
		{
			{ "w", TimeSpan.FromDays(7) }, { "week", TimeSpan.FromDays(7) }, { "weeks", TimeSpan.FromDays(7) },
			{ "d", TimeSpan.FromDays(1) }, { "day", TimeSpan.FromDays(1) }, { "days", TimeSpan.FromDays(1) },
			{ "h", TimeSpan.FromHours(1) }, { "hr", TimeSpan.FromHours(1) }, { "hrs", TimeSpan.FromHours(1) }, { "hour", TimeSpan.FromHours(1) }, { "hours", TimeSpan.FromHours(1) },
			{ "m", TimeSpan.FromMinutes(1) }, { "min", TimeSpan.FromMinutes(1) }, { "mins", TimeSpan.FromMinutes(1) }, { "minute", TimeSpan.FromMinutes(1) }, { "minutes", TimeSpan.FromMinutes(1) },
			{ "", TimeSpan.FromSeconds(1) }, { "s", TimeSpan.FromSeconds(1) }, { "sec", TimeSpan.FromSeconds(1) }, { "secs", TimeSpan.FromSeconds(1) }, { "second", TimeSpan.FromSeconds(1) }, { "seconds", TimeSpan.FromSeconds(1) },
			{ "ms", TimeSpan.FromMilliseconds(1) }, { "millisecond", TimeSpan.FromMilliseconds(1) }, { "milliseconds", TimeSpan.FromMilliseconds(1) },
		};

		// One "number unit" part, starting where the previous part ended; commas may separate parts.
		private static readonly Regex Part = new Regex(@"\G[\s,]*(?<n>\d+(\.\d+)?)\s*(?<u>[a-z]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Reads a span: parts of a number and a unit (weeks down to milliseconds; a bare number is
		/// seconds) with an optional leading sign, or the "[d.]hh:mm:ss" form. Throws
		/// FormatException for other text.
		/// </summary>
		public static TimeSpan TimeSpanFromString(this string text)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));
			if (text.Contains(':'))
				return TimeSpan.Parse(text.Trim(), CultureInfo.InvariantCulture);

			string rest = text.Trim();
			bool negative = rest.StartsWith("-");
			if (negative || rest.StartsWith("+"))
				rest = rest.Substring(1);
			MatchCollection parts = Part.Matches(rest);
			if (parts.Count == 0 || rest.Substring(parts[parts.Count - 1].Index + parts[parts.Count - 1].Length).Trim().Length > 0)
				throw new FormatException("'" + text + "' is not a time span");
			long ticks = 0;
			foreach (Match part in parts)
			{
				if (!ParseUnits.TryGetValue(part.Groups["u"].Value, out TimeSpan unit))
					throw new FormatException("'" + part.Groups["u"].Value + "' is not a time unit");
				ticks += (long)Math.Round(double.Parse(part.Groups["n"].Value, CultureInfo.InvariantCulture) * unit.Ticks);
			}
			return TimeSpan.FromTicks(negative ? -ticks : ticks);
		}

		/// <summary>
		/// Writes a span as whole days, hours, minutes, seconds and milliseconds, leaving out zero
		/// parts ("1 day 2 hours 5 seconds"); a zero span is "0 seconds". With largestUnitOnly only
		/// the first part is written ("1 day"). Parts below a millisecond are dropped.
		/// </summary>
		public static string TimeSpanToDisplay(TimeSpan timeSpan, bool largestUnitOnly = false)
		{
			long rest = Math.Abs(timeSpan.Ticks);
			var parts = new List<string>();
			foreach (var unit in DisplayUnits)
			{
				long count = rest / unit.Unit.Ticks;
				rest -= count * unit.Unit.Ticks;
				if (count == 0)
					continue;
				parts.Add(count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? unit.Singular : unit.Plural));
				if (largestUnitOnly)
					break;
			}
			if (parts.Count == 0)
				return "0 seconds";
			return (timeSpan.Ticks < 0 ? "-" : "") + string.Join(" ", parts);
		}

		public static string SecondsToDisplay(double seconds)
		{
			return TimeSpanToDisplay(TimeSpan.FromSeconds(seconds));
		}

		public static string ToDisplayString(this TimeSpan timeSpan)
		{
			return TimeSpanToDisplay(timeSpan);
		}
	}
}
