using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Holds options of database.
    /// </summary>
    public class DatabaseOptions {
        /// <summary>
        /// Plain data holder with no checks; either value may stay at its default.
        /// </summary>
        private StoreToken _targetItem;
        private SummaryChangeType _change;

        /// <summary>
        /// Gets or sets the target item.
        /// </summary>
        public StoreToken TargetItem {
            get => _targetItem;
            set => _targetItem = value;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public SummaryChangeType Change {
            get => _change;
            set => _change = value;
        }
    }

   
}
