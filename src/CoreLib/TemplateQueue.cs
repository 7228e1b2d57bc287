namespace CoreLib {
    using System.Collections.Generic;

    /// <summary>
    /// Compares store tokens by applying a sequence of comparers in order.
    /// </summary>
    public class TemplateQueue : IComparer<StoreToken> {
        /// <summary>
        /// Applied in the order given; the first non-zero result decides.
        /// </summary>
        private readonly IEnumerable<IComparer<OptionsEditor>> _gunComparers;
        private bool _ascending;

        /// <summary>
        /// Creates a new instance of the comparer.
        /// </summary>
        /// <param name="gunComparers">The comparers, applied in order until one of them differs.</param>
        /// <param name="ascending">The order of the comparer, ascending or descending.</param>
        public TemplateQueue(IEnumerable<IComparer<OptionsEditor>> gunComparers, bool ascending) {
            _gunComparers   = gunComparers;
            _ascending      = ascending;
        }

        /// <summary>
        /// Compares two store tokens.
        /// </summary>
        /// <param name="a">The first token.</param>
        /// <param name="b">The second token.</param>
        public int Compare(StoreToken a, StoreToken b){
            var result = 0;
            
            foreach (var comparer in _gunComparers) {
                // Descending order swaps the arguments instead of negating the result, so results
                // such as int.MinValue are not overflowed. Null tokens pass a null editor to each
                // comparer.
                result =  _ascending 
                        ?comparer.Compare(a?.Editor, b?.Editor)
                        :comparer.Compare(b?.Editor, a?.Editor);
                        

                if (result != 0) {
                    return result;
                }
            }
         
            // Returns 0 when every comparer reports equal or when no comparers are given.
            return result;
        }
    }
}
