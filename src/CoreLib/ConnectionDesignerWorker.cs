using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    /// <summary>
    /// The e-mail queue's worker: each time it is woken, it takes the queued e-mail actions out of
    /// the list and sends each one; a failed send goes to that action's error event.
    /// </summary>
    internal static class ConnectionDesignerWorker
    {
        internal static void RegisterCommand(this List<Seldevel.Alerts.Actions.SendEmail> queue)
        {
            while (true)
            {
                ConnectionDesigner.bfe.WaitOne();
                Seldevel.Alerts.Actions.SendEmail[] pending;
                lock (queue)
                {
                    pending = queue.ToArray();
                    queue.Clear();
                }
                foreach (var action in pending)
                {
                    try
                    {
                        action.SendEmailAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        action.TriggerContextException(ex);
                    }
                }
            }
        }
    }
}
