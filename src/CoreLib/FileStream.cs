/*
 * Mutable data holder with no behavior: a PageManager list, a long and a string.
 */
using System.Collections.Generic;
using CoreLib;

namespace CoreLib
{
    public class SessionFile
    {
        /// <summary>
        /// Starts as an empty list, so it is never null unless reassigned.
        /// </summary>
        public List<PageManager> reasonEnabled = new List<PageManager>();

        /// <summary>
        /// Starts at -1 rather than zero.
        /// </summary>
        public long yg = -1L;

        public string yh = string.Empty;
    }
}
