namespace CoreLib
{
    using System;
    using Remoting;
    using ScreenService;

    public abstract class PageInfo : IDisposable
    {
        public readonly StreamSettings il;
        private ConnectionEditor colDefs;
        private ConnectionEditor defaultColDefs;
        public Seldevel.Settings.DisplaySettings io;
        public StreamSettings GraphSettings { get { return il; } }
        public StreamSettings queuing { get { return il; } }
        public Seldevel.Settings.DisplaySettings DisplaySettings { get { return io; } }
        private Seldevel.Settings.GeneralSettings generalSettings;
        private bool isLiveScrolling;
        protected Seldevel.Controller.IPingServer iv;

        /// <summary>
        /// -1 marks an id that has not been assigned yet.
        /// </summary>
        private long agentId = -1;

        public PageInfo(Seldevel.Controller.IPingServer pingServer, Seldevel.Settings.DisplaySettings displaySettings, Seldevel.Settings.GeneralSettings generalSettings)
        {
            this.iv = pingServer;
            this.il = new StreamSettings();
            // Live scrolling is on from construction and only this class can change it.
            this.IsLiveScrolling = true;
            this.io = displaySettings;
            this.GeneralSettings = generalSettings;
        }

        public ConnectionEditor ColDefs
        {
            get
            {
                return colDefs;
            }
            protected set
            {
                colDefs = value;
            }
        }

        public ConnectionEditor DefaultColDefs
        {
            get
            {
                return defaultColDefs;
            }
            protected set
            {
                defaultColDefs = value;
            }
        }

        public Seldevel.Settings.GeneralSettings GeneralSettings
        {
            get
            {
                return generalSettings;
            }
            set
            {
                generalSettings = value;
            }
        }

        public event TextFileSerializer DisconnectCondition;

        public event Action<long> CloneStream;

        public bool IsLiveScrolling
        {
            get
            {
                return isLiveScrolling;
            }
            private set
            {
                isLiveScrolling = value;
            }
        }
        public abstract bool RegisterCommand(string key, out Seldevel.Controller.ICollector collector);

        public abstract string IncreaseConnection();

        public abstract void QuoteForm(string value);

        public abstract TimeSpan ShowIcon();

        public abstract void InsertToolbar(TimeSpan value);

        public abstract ReferenceEventArgs TgvmCollection { get; protected set; }

        private long _agentID
        {
            get
            {
                return agentId;
            }
            set
            {
                agentId = value;
            }
        }

        public long ProcessResource()
        {
            return _agentID;
        }

        /// <summary>
        /// Stores the id first, so handlers reading ProcessResource see the new value.
        /// </summary>
        public void ReplaceNode(long id)
        {
            _agentID = id;
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot cause a null call.
            var handler = CloneStream;
            if (handler != null)
            {
                handler(_agentID);
            }
        }

        /// <summary>
        /// Passes the exception to subscribers; with no subscribers it is dropped silently.
        /// </summary>
        protected void ReduceControl(Exception exception)
        {
            if (DisconnectCondition != null)
            {
                DisconnectCondition(exception);
            }
        }

        public virtual void Dispose() { }
    }
}
