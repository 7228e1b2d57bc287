using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace CoreLib {
    public static partial class ComponentProvider {
	    const byte ScanTtl = 64;
	    const int ScanTimeoutMilliseconds = 1000;
	    const int ScanParallelism = 64;
	    static readonly byte[] ScanPayload = new byte[32];

	    /// <summary>
	    /// Pings every target with one sender, at most ScanParallelism at a time, and posts each
	    /// reply (answered or not) into results. Each pending task gives whether its target answered.
	    /// When all are done, completed is set and results is completed.
	    /// </summary>
	    static async Task ScanAsync(Func<OptionsProvider> senderFactory, IEnumerable<Tuple<IPAddress, IPAddress>> targets, CancellationToken cancellationToken,
		    ManualResetEventSlim completed, BufferBlock<StoreProvider> results, List<Task<bool>> pending, Action<Exception> onError) {
		    try {
			    using (OptionsProvider sender = senderFactory())
			    using (SemaphoreSlim slots = new SemaphoreSlim(ScanParallelism)) {
				    foreach (Tuple<IPAddress, IPAddress> target in targets) {
					    if (cancellationToken.IsCancellationRequested) {
						    break;
					    }
					    await slots.WaitAsync(cancellationToken);
					    pending.Add(PingOne(sender, target, slots, results, cancellationToken));
				    }
				    await Task.WhenAll(pending);
			    }
		    } catch (OperationCanceledException) {
		    } catch (Exception exception) {
			    onError?.Invoke(exception);
		    } finally {
			    completed.Set();
			    results.Complete();
		    }
	    }

	    static async Task<bool> PingOne(OptionsProvider sender, Tuple<IPAddress, IPAddress> target, SemaphoreSlim slots, BufferBlock<StoreProvider> results, CancellationToken cancellationToken) {
		    try {
			    StoreProvider reply = await sender.RegisterCommand(target.Item1, target.Item2, ScanTtl, 0, ScanTimeoutMilliseconds, ScanPayload, cancellationToken);
			    results.Post(reply);
			    return reply.ReplyAddress != null;
		    } finally {
			    slots.Release();
		    }
	    }
    }
}
