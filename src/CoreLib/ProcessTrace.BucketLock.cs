using System;
using System.Threading;

namespace CoreLib
{
    public partial class ProcessTrace
    {
        /// <summary>
        /// Runs the action holding the bucket cache lock; TimeoutException when the lock is not
        /// had within the timeout.
        /// </summary>
        private T DetachActivator<T>(Func<T> action, TimeSpan timeout)
        {
            var cache = this.bitmapStack.reasonEnabled;
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(cache, timeout, ref lockTaken);
                if (!lockTaken)
                    throw new TimeoutException();
                return action();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(cache);
            }
        }
    }
}
