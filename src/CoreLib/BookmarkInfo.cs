/*
 * Watches that a dispatcher keeps running the callbacks it is given. A long-running task
 * repeatedly hands it a callback that sets responseEvent, then waits for that signal. If no signal
 * arrives in time, the task passes a UIFrozenException to the handler. Only one instance is kept:
 * the static IncreaseConnection creates and starts it, and the static QuoteForm stops it. The
 * static aoh turns checking on or off, dataMap sets the wait in seconds, and RegisterCommand
 * suppresses the report for the current round.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class BookmarkInfo
    {
        private const double PollIntervalSeconds = 5d;
        public static bool aoh = true;
        public static double dataMap = 60d;
        private const double DefaultTimeoutSeconds = 60d;
        private static BookmarkInfo instance;
        private Action<UIFrozenException> frozenHandler;
        private Action<Action> dispatcher;
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private ManualResetEvent responseEvent = new ManualResetEvent(false);
        private AutoResetEvent wakeEvent = new AutoResetEvent(false);
        private static bool skipNextCheck = false;
        private static bool stopped = false;

        private BookmarkInfo(Action<Action> dispatcher, Action<UIFrozenException> frozenHandler)
        {
            this.frozenHandler = frozenHandler;
            this.dispatcher = dispatcher;
            // The task is not stored; it runs ShowIcon on its own thread until cancellation is
            // requested.
            var task = Task.Factory.StartNew(this.ShowIcon, TaskCreationOptions.LongRunning);
        }

        public static void RegisterCommand()
        {
            BookmarkInfo.skipNextCheck = true;
        }

        /// <summary>
        /// Only the first call creates the watcher; later calls are ignored, along with their
        /// dispatcher and handler.
        /// </summary>
        public static void IncreaseConnection(Action<Action> dispatcher, Action<UIFrozenException> frozenHandler)
        {
            if (BookmarkInfo.instance == null)
            {
                BookmarkInfo.instance = new BookmarkInfo(dispatcher, frozenHandler);
            }
        }

        /// <summary>
        /// The instance field stays assigned after stopping, so a later IncreaseConnection call
        /// does not start a new watcher.
        /// </summary>
        public static void QuoteForm()
        {
            BookmarkInfo current = BookmarkInfo.instance;
            if (current != null)
            {
                current.QuoteForm(true);
            }
        }

        ~BookmarkInfo()
        {
            this.QuoteForm(true);
        }

        private void ShowIcon()
        {
            Utils.DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(67945));

            while (!this.cancellation.IsCancellationRequested)
            {
                if (aoh)
                {
                    this.dispatcher(this.InsertToolbar);

                    // The freeze is reported only if more than dataMap - 1 seconds have passed since
                    // posting, even when the event wait ended earlier.
                    DateTime startTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(dataMap - 1));
                    // WaitOne returns true when the callback set the event, so a true timedOut
                    // means a response arrived. With dataMap at 60, the two waits last up to 59
                    // plus 1 seconds.
                    bool timedOut = responseEvent.WaitOne(TimeSpan.FromSeconds(dataMap - 1));
                    if (!timedOut)     // if wait progress didn't signal then try again after small delay--just to eat concurrency collisions
                        timedOut = responseEvent.WaitOne(TimeSpan.FromSeconds(1));
                    if (!timedOut)
                    {
                        if (!this.cancellation.IsCancellationRequested && !skipNextCheck && aoh)
                        {
                            if (DateTime.UtcNow > startTime)
                                this.frozenHandler(new UIFrozenException());
                        }
                    }
                }
                // Cleared after every round, even when checking is off, so one RegisterCommand
                // call suppresses at most one report.
                skipNextCheck = false;
                // Pauses up to 5 seconds between rounds; QuoteForm sets wakeEvent so this pause
                // ends at once.
                var woken = this.wakeEvent.WaitOne(TimeSpan.FromSeconds(5));
                // Clears the signal before the next round posts a new callback.
                responseEvent.Reset();
            }
        }


        private void QuoteForm(bool disposing)
        {
            // The flag is static, so once any instance has stopped, later calls do nothing;
            // setting both events lets the loop reach its cancellation check without waiting.
            if (!BookmarkInfo.stopped)
            {
                BookmarkInfo.stopped = true;
                cancellation.Cancel();
                var wasSet = this.wakeEvent.Set();
                this.responseEvent.Set();
            }
        }

        private void InsertToolbar()
        {
            var wasSet = this.responseEvent.Set();
        }
    }
}

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// Passed to the frozen handler rather than thrown here; its message comes from an
    /// EditorOptions lookup.
    /// </summary>
    public class UIFrozenException : Exception
    {
        public UIFrozenException() : base(CoreLib.EditorOptions.RegisterCommand(67978))
        {
        }
    }
}
