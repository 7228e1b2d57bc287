namespace CoreLib
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Seldevel.Controller;
    using Seldevel.Model;

    /// <summary>
    /// Relays progress, status and error reports to subscribers; every event is optional.
    /// </summary>
    public class TreeNode : ToolboxConverter
    {
        private int count;

        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                count = value;
            }
        }

        private System.Threading.Tasks.Task batchTask = null;

        public System.Threading.Tasks.Task BatchTask
        {
            get
            {
                return batchTask;
            }
            set
            {
                batchTask = value;
            }
        }

        /// <summary>
        /// Created once per instance and never replaced, so after Cancel a new instance is needed.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();

        public event AssistantType RegisterCommand;

        public event VectorResolver IncreaseConnection;

        public event VectorFactory QuoteForm;

        public event StoreAttribute ShowIcon;

        public CancellationTokenSource CancelToken
        {
            get
            {
                return _cancelToken;
            }
            private set
            {
                _cancelToken = value;
            }
        }

        /// <summary>
        /// Status text is recorded and raised before the progress event; a null message leaves
        /// LastStatusMessage unchanged.
        /// </summary>
        public void InsertToolbar(IProgressChangedEventArgs progress)
        {
            if (progress.StatusMessage != null)
            {
                LastStatusMessage = progress.StatusMessage;
                var statusHandler = IncreaseConnection;
                if (statusHandler != null)
                {
                    statusHandler(progress.StatusMessage);
                }
            }

            var progressHandler = RegisterCommand;
            if (progressHandler != null)
            {
                progressHandler(progress);
            }
        }

        /// <summary>
        /// Unlike InsertToolbar, this does not update LastStatusMessage.
        /// </summary>
        public void SearchStore(String message)
        {
            var statusHandler = IncreaseConnection;
            if (statusHandler != null)
            {
                statusHandler(message);
            }
        }

        public string LastStatusMessage { get; private set; }

        public void SaveFunction(string message, Exception exception)
        {
            var errorHandler = QuoteForm;
            if (errorHandler != null)
            {
                errorHandler(message, exception);
            }
        }
    }
}
