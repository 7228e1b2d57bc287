using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
	/// <summary>
	/// Runs the licence service's next server check at its due time. One run is pending at a
	/// time; a failed run is reported through RegisterCommand.
	/// </summary>
	public class DomainHelper
	{
		private static readonly TimeSpan MaxTimerWait = TimeSpan.FromDays(30);

		private readonly object m_Lock = new object();
		private Timer m_Timer;
		private DateTime m_Due;

		public event Action<Exception> RegisterCommand;

		/// <summary>
		/// Runs work once at dueUtc (at once when that has passed), replacing a run still pending.
		/// </summary>
		public void Schedule(DateTime dueUtc, Func<Task> work)
		{
			lock (m_Lock)
			{
				m_Timer?.Dispose();
				m_Due = dueUtc;
				TimeSpan wait = dueUtc - DateTime.UtcNow;
				if (wait < TimeSpan.Zero)
				{
					wait = TimeSpan.Zero;
				}
				Timer timer = null;
				timer = new Timer(_ => Fire(timer, dueUtc, work), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				m_Timer = timer;
				timer.Change(wait < MaxTimerWait ? wait : MaxTimerWait, Timeout.InfiniteTimeSpan);
			}
		}

		/// <summary>
		/// The due time of the pending run (round-trip format, UTC), or empty when none is pending.
		/// </summary>
		public string SearchStore()
		{
			lock (m_Lock)
			{
				return m_Timer == null ? string.Empty : m_Due.ToString("o", CultureInfo.InvariantCulture);
			}
		}

		private async void Fire(Timer timer, DateTime dueUtc, Func<Task> work)
		{
			lock (m_Lock)
			{
				if (m_Timer != timer)
				{
					return;
				}
				if (DateTime.UtcNow < dueUtc)
				{
					// a wait longer than one timer period
					timer.Change(dueUtc - DateTime.UtcNow < MaxTimerWait ? dueUtc - DateTime.UtcNow : MaxTimerWait, Timeout.InfiniteTimeSpan);
					return;
				}
				m_Timer = null;
				timer.Dispose();
			}
			try
			{
				await work().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				RegisterCommand?.Invoke(ex);
			}
		}
	}
}
