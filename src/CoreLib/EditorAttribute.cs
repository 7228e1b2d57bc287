/*
 * Extension methods that return the element with the largest (IncreaseConnection) or smallest
 * (QuoteForm) key by sorting on the selector and taking the first element; an empty sequence gives
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib {
	public static class EditorAttribute {
		public static reasonEnabled IncreaseConnection<reasonEnabled, previousAddress>(this IEnumerable<reasonEnabled> a, Func<reasonEnabled, previousAddress> b) {
			if (a == null) {
				throw new NullReferenceException(EditorOptions.RegisterCommand(77163));
			}

			// The sort is stable, so among tied keys the earliest element in the source wins.
			return a.OrderByDescending(b).FirstOrDefault();
		}

		public static reasonEnabled QuoteForm<reasonEnabled, previousAddress>(this IEnumerable<reasonEnabled> a, Func<reasonEnabled, previousAddress> b) {
			if (a == null) {
				throw new NullReferenceException(EditorOptions.RegisterCommand(77163));
			}

			return a.OrderBy(b).FirstOrDefault();
		}
	}
}
