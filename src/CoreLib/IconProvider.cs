/*
 * Wraps a ReaderWriterLockSlim in an IDisposable, so a using block enters a lock on creation and
 * leaves it on Dispose. NodeAttribute's extension methods each create one in read, upgradeable
 * read or write mode. Dispose must run on the thread that created the wrapper, because
 * ReaderWriterLockSlim ties lock ownership to the thread.
 */
using System;
using System.Threading;

namespace CoreLib
{
    public class IconProvider : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;
        private readonly DatabaseFactory mode;

        /// <summary>
        /// The lock is entered here, so construction blocks until the lock is granted; a mode
        /// outside the three cases enters no lock, and Dispose then exits none.
        /// </summary>
        public IconProvider(ReaderWriterLockSlim rwLock, DatabaseFactory mode)
        {
            this.rwLock = rwLock;
            this.mode = mode;
            switch (this.mode)
            {
                case DatabaseFactory.reasonEnabled:
                    this.rwLock.EnterReadLock();
                    break;
                case DatabaseFactory.previousAddress:
                    this.rwLock.EnterUpgradeableReadLock();
                    break;
                case DatabaseFactory.dataMap:
                    this.rwLock.EnterWriteLock();
                    break;
            }
        }

        /// <summary>
        /// Implementation of <see cref="IDisposable"/> idiom
        /// </summary>
        public void Dispose()
        {
            // Each call exits the lock once, so a second Dispose tries to exit a lock that is no
            // longer held, and ReaderWriterLockSlim throws.
            this.RegisterCommand(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implementation of <see cref="IDisposable"/> idiom
        /// </summary>
        protected virtual void RegisterCommand(bool disposing)
        {
            // The exit mirrors the constructor's mode, so the same kind of lock that was taken is
            // released.
            if (disposing)
            {
                switch (this.mode)
                {
                    case DatabaseFactory.reasonEnabled:
                        this.rwLock.ExitReadLock();
                        break;
                    case DatabaseFactory.previousAddress:
                        this.rwLock.ExitUpgradeableReadLock();
                        break;
                    case DatabaseFactory.dataMap:
                        this.rwLock.ExitWriteLock();
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Helper methods for lock mode
    /// </summary>
    public static class NodeAttribute
    {
        /// <summary>
        /// Returns <see cref="IDisposable"/> wrapper for 
        /// <see cref="ReaderWriterLockSlim"/> EnterReadLock() / ExitReadLock()
        /// </summary>
        public static IDisposable RegisterCommand(this ReaderWriterLockSlim rwLock)
        {
            return new IconProvider(rwLock, DatabaseFactory.reasonEnabled);
        }

        /// <summary>
        /// Returns <see cref="IDisposable"/> wrapper for 
        /// <see cref="ReaderWriterLockSlim"/> EnterUpgradeableReadLock() / ExitUpgradeableReadLock()
        /// </summary>
        public static IDisposable IncreaseConnection(this ReaderWriterLockSlim rwLock)
        {
            return new IconProvider(rwLock, DatabaseFactory.previousAddress);
        }

        /// <summary>
        /// Returns <see cref="IDisposable"/> wrapper for 
        /// <see cref="ReaderWriterLockSlim"/> EnterWriteLock() / ExitWriteLock()
        /// </summary>
        public static IDisposable QuoteForm(this ReaderWriterLockSlim rwLock)
        {
            return new IconProvider(rwLock, DatabaseFactory.dataMap);
        }
    }
}
