/*
 * Keeps one list of SendEmail objects that every instance shares, guarded by a lock on the list
 * itself, and signals the AutoResetEvent bfe after each add and each removal request. Constructing
 * an instance starts a long-running task that calls RegisterCommand on that list.
 */
using System;
using System.Collections.Generic;

using Seldevel.Common;

namespace CoreLib
{
    internal class ConnectionDesigner
    {
        public ConnectionDesigner()
        {
            RegisterCommand();
        }

        private static List<Seldevel.Alerts.Actions.SendEmail> reasonEnabled = new List<Seldevel.Alerts.Actions.SendEmail>();
        /// <summary>
        /// Starts signaled, so the first wait returns at once; each Set later releases one waiting
        /// thread.
        /// </summary>
        internal static System.Threading.AutoResetEvent bfe = new System.Threading.AutoResetEvent(initialState: true);

        private void RegisterCommand()
        {
            // Each new instance starts another long-running task over the same static list, and
            // the task handle is not kept.
            var dlg = System.Threading.Tasks.Task.Factory.StartNew(() => reasonEnabled.RegisterCommand(),
                                                                   System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        internal void IncreaseConnection(Seldevel.Alerts.Actions.SendEmail reasonEnabled)
        {
            lock (ConnectionDesigner.reasonEnabled)
            {
                // IndexOf compares with Equals; a duplicate is skipped and bfe is not signaled.
                if (ConnectionDesigner.reasonEnabled.IndexOf(reasonEnabled) >= 0)
                {
                    return;
                }

                ConnectionDesigner.reasonEnabled.Add(reasonEnabled);
                var signaled = bfe.Set();
            }
        }

        internal void QuoteForm(Seldevel.Alerts.Actions.SendEmail reasonEnabled)
        {
            lock (ConnectionDesigner.reasonEnabled)
            {
                var ok = ConnectionDesigner.reasonEnabled.Remove(reasonEnabled);
                // bfe is signaled even when the item was not in the list.
                var signaled = bfe.Set();
            }
        }
    }
}
