/*
 * Compares and formats millisecond values in which five fixed negative floats act as markers
 * rather than measurements. The predicates test a value against a single marker or against any
 * negative value. The two formatters check these cases in a fixed order before they format a real
 * number. The TimeSpan overload converts to whole milliseconds and then reuses the float
 * formatter.
 */
using System;
using System.Globalization;

namespace CoreLib {
	public static class LatencyStatCalculator {
		public const int reasonEnabled = -4194304;
		public static readonly float avv = -4194304F;
		public static readonly float previousAddress = -4194303F;
		public static readonly float dataMap = -4194302F;
		public static readonly float categoryEnabled = -4194301F;
		public static readonly float lockCache = -4194300F;

		/// <summary>
		/// Tolerant equality: two NaNs count as equal and a single NaN never matches; otherwise
		/// values match when the gap is below the third argument, e.g. 1.0 and 1.05 with 0.1.
		/// </summary>
		public static bool RegisterCommand(float reasonEnabled, float previousAddress, float dataMap) {
			if (float.IsNaN(reasonEnabled) && float.IsNaN(previousAddress)) {
				return true;
			}

			if (float.IsNaN(reasonEnabled) || float.IsNaN(previousAddress)) {
				return false;
			}

			// The exact check comes first so that equal infinities match, because their difference
			// is NaN.
			return reasonEnabled == previousAddress ? true : Math.Abs(reasonEnabled - previousAddress) < dataMap;
		}

		public static bool IncreaseConnection(float reasonEnabled) {
			return reasonEnabled == avv;
		}

		public static bool QuoteForm(float reasonEnabled) {
			return IncreaseConnection(reasonEnabled) || SaveFunction(reasonEnabled);
		}

		public static bool ShowIcon(float reasonEnabled) {
			return reasonEnabled == lockCache;
		}

		public static bool InsertToolbar(float reasonEnabled) {
			return reasonEnabled < 0;
		}

		public static bool SearchStore(float reasonEnabled) {
			return reasonEnabled == dataMap;
		}

		public static bool SaveFunction(float reasonEnabled) {
			return reasonEnabled == previousAddress;
		}

		/// <summary>
		/// The second argument sets the digit count, the third is the suffix, and the provider
		/// falls back to the current UI culture.
		/// </summary>
		public static string DisconnectCondition(float reasonEnabled, int previousAddress = 2, string dataMap = " ms", IFormatProvider categoryEnabled = null) {
			if (categoryEnabled == null) {
				categoryEnabled = CultureInfo.CurrentUICulture;
			}

			if (IncreaseConnection(reasonEnabled)) {
				return EditorOptions.RegisterCommand(5448);
			}

			// Every other marker but the not-participating one, and any negative value, returns here.
			if (InsertToolbar(reasonEnabled) && !SaveFunction(reasonEnabled)) {
				return EditorOptions.RegisterCommand(77125);
			}

			// NaN reaches this branch because NaN < 0 is false in the check above.
			if (SaveFunction(reasonEnabled) || float.IsNaN(reasonEnabled) || reasonEnabled < 0) {
				return EditorOptions.RegisterCommand(77132);
			}

			IFormatProvider provider = categoryEnabled;
			// The format string depends on the digit count, and BitmapQueue then combines the
			// formatted number with the suffix.
			string format = ProcessType.RegisterCommand(EditorOptions.RegisterCommand(77135), previousAddress, EditorOptions.RegisterCommand(3742));

			return BitmapQueue.RegisterCommand(string.Format(provider, format, reasonEnabled), dataMap);
		}

		public static string CloneStream(float reasonEnabled) {
			if (IncreaseConnection(reasonEnabled)) {
				return string.Empty;
			}

			if (InsertToolbar(reasonEnabled) && !SaveFunction(reasonEnabled)) {
				return EditorOptions.RegisterCommand(77125);
			}

			if (SaveFunction(reasonEnabled) || float.IsNaN(reasonEnabled) || reasonEnabled < 0) {
				return  EditorOptions.RegisterCommand(77132);
			}

			// Math.Round defaults to banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
			return string.Format(EditorOptions.RegisterCommand(77144), Math.Round(reasonEnabled));
		}

		public static string DisconnectCondition(TimeSpan reasonEnabled) {
			// Ticks / 10000 is integer division, so 15000 ticks (1.5 ms) formats as 1.
			return DisconnectCondition(reasonEnabled.Ticks / 10000, 2,  EditorOptions.RegisterCommand(1919), EmulatorList.reasonEnabled);
		}
	}
}
