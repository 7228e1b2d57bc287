/*
 * Holds a list of PageManager instances plus two separately named managers.
 */
using System.Collections.Generic;

namespace CoreLib
{
    public class SolutionDictionary : List<PageManager>
    {
        public PageManager reasonEnabled;

        public PageManager previousAddress;
    }
}
