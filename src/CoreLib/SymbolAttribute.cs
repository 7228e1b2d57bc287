using Microsoft.Data.Sqlite;

namespace CoreLib
{
	/// <summary>
	/// Runs caller work on a fresh SqliteConnection per call, so no connection is ever shared
	/// between threads. Read entry points may overlap; write entry points hold the lock
	/// exclusively, blocking all readers and other writers.
	/// </summary>
	public class SymbolAttribute : ProcessTree<SqliteConnection>
	{
		private string connectionString;

		/// <summary>
		/// Default ReaderWriterLockSlim disallows recursion: calling any entry point from inside a
		/// callback throws LockRecursionException instead of deadlocking.
		/// </summary>
		private readonly System.Threading.ReaderWriterLockSlim accessLock = new System.Threading.ReaderWriterLockSlim();

		public SymbolAttribute(string reasonEnabled)
		{
			this.connectionString = reasonEnabled;
		}

		/// <summary>
		/// The previousAddress flag is never read.
		/// </summary>
		public void IncreaseConnection(System.Action<SqliteConnection> reasonEnabled, bool previousAddress = false)
		{
			this.accessLock.EnterReadLock();

			try // lets first create the db connection
			{
				using (var dbInstance = new SqliteConnection(this.connectionString))
				{
					dbInstance.Open();
					reasonEnabled(dbInstance);

					// this should cleanup behind us.
				}
			}
			finally // and finally notice about lock gone in any case
			{
				this.accessLock.ExitReadLock();
			}
		}

		public TResult IncreaseConnection<TResult>(
				System.Func<SqliteConnection, TResult> a, bool previousAddress = false)
		{
			this.accessLock.EnterReadLock();

			try // lets first create the db connection
			{
				using (var dbInstance = new SqliteConnection(this.connectionString))
				{
					dbInstance.Open();
					// The result is returned before disposal, so it must not be a reader or object
					// tied to this connection, which closes right after.
					return a(dbInstance);
				}
			}
			finally // and finally notice about lock gone in any case
			{
				this.accessLock.ExitReadLock();
			}
		}

		public void QuoteForm(System.Action<SqliteConnection> reasonEnabled, bool previousAddress = false)
		{
			// Exclusive for the whole callback, including connection open, so a slow write stalls
			// every reader.
			this.accessLock.EnterWriteLock();

			try // lets first create the db connection
			{
				using (var dbInstance = new SqliteConnection(this.connectionString))
				{
					dbInstance.Open();
					reasonEnabled(dbInstance);

					// this should cleanup behind us.
				}
			}
			finally // and finally notice about lock gone in any case
			{
				this.accessLock.ExitWriteLock();
			}
		}

		public void RegisterCommand(System.Action<SqliteConnection> reasonEnabled, bool previousAddress = false)
		{
			this.accessLock.EnterWriteLock();

			try // lets first create the db connection
			{
				using (var dbInstance = new SqliteConnection(this.connectionString))
				{
					dbInstance.Open();
					reasonEnabled(dbInstance);

					// this should cleanup behind us.
				}
			}
			finally // and finally notice about lock gone in any case
			{
				this.accessLock.ExitWriteLock();
			}
		}

		public TResult RegisterCommand<TResult>(
				System.Func<SqliteConnection, TResult> a, bool previousAddress = false)
		{
			this.accessLock.EnterWriteLock();

			try // lets first create the db connection
			{
				using (var dbInstance = new SqliteConnection(this.connectionString))
				{
					dbInstance.Open();
					return a(dbInstance);
				}
			}
			finally // and finally notice about lock gone in any case
			{
				this.accessLock.ExitWriteLock();
			}
		}
	}
}
