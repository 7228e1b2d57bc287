using System;
using System.Threading;
using CoreLib;
using Remoting;

namespace Seldevel.Model
{
	/// <summary>
	/// Server side of one long operation's progress (an import or an aggregation). The work reports
	/// through UpdateProgress and the operation counters; clients follow ProgressChanged and may
	/// Cancel. The engine keeps it by LoaderID until CurrentOperationsCompleted or cancellation.
	/// </summary>
	[HasSurrogateType(typeof(ProgressInfoProxy))]
	public class ProgressInfo : RemotableService, IProgressInfo
	{
		public ProgressInfo(IServerTransport transport) : base(transport, null, false)
		{
			LoaderID = ContractID;
		}

		public event AssistantType ProgressChanged;

		/// <summary>
		/// Raised once the operation is over, whether it finished or stopped early.
		/// </summary>
		public event Action CurrentOperationsCompleted;

		public string LoaderID { get; private set; }

		public CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();

		public float TotalOperations { get; set; }

		public float CompletedOperations { get; set; }

		public float ProgressPercent { get; private set; }

		public string StatusMessage { get; private set; }

		public void UpdateProgress(float progressPercent, string statusMessage)
		{
			ProgressPercent = progressPercent;
			StatusMessage = statusMessage;
			ProgressChanged?.Invoke(new ProgressChangedEventArgs { ProgressPercent = progressPercent, StatusMessage = statusMessage });
		}

		public void SetCurrentOperationCompleted()
		{
			CurrentOperationsCompleted?.Invoke();
		}

		/// <summary>
		/// Completion as the engine runs it in the background when an import ends.
		/// </summary>
		public void RegisterCommand()
		{
			SetCurrentOperationCompleted();
		}

		public void Cancel()
		{
			CancelTokenSource.Cancel();
		}
	}
}
