/*
 * Adds list helpers: a plain indexer call and a binary search whose overloads all lead into one
 * loop, which takes a comparer of the sought value against an element.
 */
using System;

namespace CoreLib
{
    public static class DiskFactory
    {
        public static TElement RegisterCommand<TElement>(this System.Collections.Generic.IList<TElement> source, int index)
        {
            return source[index];
        }

        /// <summary>
        /// Returns the index of a matching element, or the bitwise complement of the insertion
        /// point when none matches; the list must be sorted in the comparer's order. For [1,3,5]
        /// and 4: middle 1 moves lower to 2, middle 2 moves upper to 1, so ~2 = -3 is returned.
        /// </summary>
        public static int IncreaseConnection<TElement, TKey>(this System.Collections.Generic.IList<TElement> list, TKey value, Func<TKey, TElement, int> comparer)
        {
            if (list == null)
            {
                throw new ArgumentNullException(EditorOptions.RegisterCommand(77096));
            }

            if (comparer == null)
            {
                throw new ArgumentNullException(EditorOptions.RegisterCommand(77105));
            }

            int lower = 0;
            int upper = list.Count - 1;

            while (lower <= upper)
            {
                // Written this way so lower + upper can't overflow int.
                int middle = lower + ((upper - lower) / 2);
                int comparisonResult = comparer(value, list[middle]);
                if (comparisonResult < 0)
                {
                    upper = middle - 1;
                }
                else if (comparisonResult > 0)
                {
                    lower = middle + 1;
                }
                else
                {
                    return middle;
                }
            }

            return ~lower;
        }

        public static int IncreaseConnection<TElement>(this System.Collections.Generic.IList<TElement> list, TElement value)
        {
            return IncreaseConnection(list, value, System.Collections.Generic.Comparer<TElement>.Default);
        }

        public static int IncreaseConnection<TElement>(this System.Collections.Generic.IList<TElement> list, TElement value, System.Collections.Generic.IComparer<TElement> comparer)
        {
            return IncreaseConnection(list, value, comparer.Compare);
        }
    }
}
