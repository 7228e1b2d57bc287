using System;
using System.Linq;

namespace CoreLib
{
    public class ConditionContext
    {
        /// <summary>
        /// Holds the route set, the time-sorted sample sets and the comments for one trace model.
        /// </summary>
        public PcitureScope Routes { get; private set; }

        public ConditionContext()
        {
            Routes = new PcitureScope();
        }

        /// <summary>
        ///     sample pool is where display data are loaded before drawing anything
        ///     these samples are in columns they will be displayed in, so enough samples
        ///     should be loaded to populate all the display columns
        ///     a lot of samples will be loaded into memory, there is special index structure area
        ///     that will be used to find the data that needed to be displayed
        ///     these sample columns are stored in time-sorted order
        /// </summary>
        public ConditionSerializer SampleSets { get; private set; } = new ConditionSerializer();

        public ActionTree Comments { get; private set; } = new ActionTree();

        #region Public Properties

        /// <summary>
        /// Earliest sample time. An empty pool gives DateTime.MaxValue rather than the default
        /// date, so comparisons against it still order correctly.
        /// </summary>
        public DateTime RegisterCommand
        {
            get {
                var start = SampleSets.PublishImage.FirstOrDefault();
                var emptyDate = new DateTime();
                if (start == emptyDate)
                    start = DateTime.MaxValue;
                return start;
            }
        }

        /// <summary>
        /// Latest sample time. When empty this is default(DateTime), unlike the start value.
        /// </summary>
        public DateTime IncreaseConnection => SampleSets.PublishImage.LastOrDefault();

        #endregion

        #region Methods
        /// <summary>
        ///     reset the model entirely
        /// </summary>
        public void QuoteForm()
        {
            SampleSets.Clear();
            Routes.SearchStore();
        }

        #endregion

    }
}
