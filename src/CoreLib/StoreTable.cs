/*
 * Holds per-collector state as four settable properties: a ProcessTrace, a collector ID string, an
 * integer host ID and a flag; none checks or links the others.
 */
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    public class StoreTable
    {
        public StoreTable() { }

        private ProcessTrace _timeGraphVM;

        public ProcessTrace NewTimeGraphVM
        {
            get { return _timeGraphVM; }
            set { _timeGraphVM = value; }
        }


        private string _collectorID;

        public string CollectorID
        {
            get { return _collectorID; }
            set { _collectorID = value; }
        }

        private int _hostID;

        public int HostID
        {
            get { return _hostID; }
            set { _hostID = value; }
        }

        /// <summary>
        /// Starts false and changes only through its setter; nothing here ties it to
        /// NewTimeGraphVM.
        /// </summary>
        private bool _timegraphAdded;

        public bool TimegraphAdded
        {
            get { return _timegraphAdded; }
            set { _timegraphAdded = value; }
        }
    }
}
