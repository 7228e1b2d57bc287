/*
 * Runs a background loop that, every 30 seconds or when the shared wait handle is signalled,
 * fetches the current collectors and passes each one to IncreaseConnection. That method picks a
 * cutoff time based on the license mode and hands the sample sets before the cutoff to
 * ClosePciture. It then passes routes that nothing refers to any more to Routes.InsertToolbar. The
 * worker starts inside the constructor, so every delegate must be usable by then. Exceptions go to
 * the exception delegate, and cancelling the token source ends the loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace CoreLib
{
  internal class OptionsSite
  {
    private readonly Func<Collector[]> collectorsFunction;
    private readonly AutoResetEvent sleepWaitHandle;
    private readonly CancellationTokenSource cancellation;
    private readonly Func<LicenseStatusMode> licenseStateFunction;
    private readonly Action<Exception> exceptionAction;
    private readonly Task worker;

    /// <summary>
    /// Upper bound on the wait between passes; signalling the shared AutoResetEvent starts a pass
    /// early.
    /// </summary>
    private const double SleepIntervalSeconds = 30d;
    private const double RequestLifetimeSeconds = 120d;
    private const double HistorySeconds = 600d;

    public OptionsSite(CancellationTokenSource cts, AutoResetEvent sleepWaitHandle,
      Action<Exception> exceptionAction,
      Func<LicenseStatusMode> stateFunction,
      Func<Collector[]> collectors)
    {
      cancellation = cts;
      this.sleepWaitHandle = sleepWaitHandle;
      collectorsFunction = collectors;
      licenseStateFunction = stateFunction;
      this.exceptionAction = exceptionAction;
      // LongRunning asks for a dedicated thread, since the loop spends most of its life blocked in
      // WaitOne.
      worker = Task.Factory.StartNew(CleanupLoop, TaskCreationOptions.LongRunning);
    }

    private void CleanupLoop()
    {
      Utils.DialogTreeSelectionType.RegisterCommand(EditorOptions.RegisterCommand(89900));

      while (!cancellation.IsCancellationRequested)
      {
        sleepWaitHandle.WaitOne(TimeSpan.FromSeconds(SleepIntervalSeconds));

        try
        {
          // Checked again because cancellation may arrive during the wait, so a cancelled loop
          // skips the pass instead of running it once more.
          if (cancellation.IsCancellationRequested)
            return;

          Collector[] collectorsArr = collectorsFunction.Invoke();

          for (int index = 0; index < collectorsArr.Length; index++)
          {
            Collector collector = collectorsArr[index];

            IncreaseConnection(collector);
          }
        }
        catch (Exception ex)
        {
          exceptionAction.Invoke(ex);
        }
      }
    }

    public void IncreaseConnection(Collector collector)
    {
      try
      {
        ComponentTree traceRoute = DeploymentLayout.reasonEnabled;

        if (collector.Status != CollectorStatus.Running)
        {
          return;
        }

        // TryEnter does not wait: if another thread holds the Entities lock, this collector is
        // skipped until the next pass. The nested lock statements on Entities below re-enter the
        // lock this thread already holds.
        if (!Monitor.TryEnter(collector.Entities))
        {
          return;
        }

        try
        {
          DateTime fromDatetime = DateTime.UtcNow - TimeSpan.FromSeconds(HistorySeconds);

          // Free mode keeps only the newest 1000 sample sets. With 1500 sets, index 500 is flagged
          // as a start trace and its PublishImage time becomes the cutoff, and RebuildBuilder
          // receives that time minus one second; ayd is then emptied.
          if (licenseStateFunction.Invoke() == LicenseStatusMode.Free)
          {
            lock (collector.Entities)
            {
              if (collector.Entities.SampleSets.Count() > 1000)
              {
                ComponentTree traceToLatest = collector.Entities.SampleSets.QuoteVector[collector.Entities.SampleSets.Count() - 1000];

                if (!traceToLatest.IsStartTrace)
                {
                  traceToLatest.IsStartTrace = true;
                }

                fromDatetime = collector.Entities.SampleSets.PublishImage[collector.Entities.SampleSets.Count() - 1000];

                collector.ShowIcon.RebuildBuilder(collector.Entities, collector.Hosts, Utils.EmulatorProviderSelectionType.SearchStore(0L), fromDatetime - TimeSpan.FromSeconds(1d));
              }
              else if (collector.Entities.SampleSets.Count() > 0)
              {
                // With 1 to 1000 sets the cutoff is the first set's TraceDatime; with none, the
                // ten-minute default stays.
                fromDatetime = collector.Entities.SampleSets.QuoteVector[0].TraceDatime;
              }
            }

            lock (collector.ayd)
            {
              collector.ayd.Clear();
            }
          }
          else
          {
            lock (collector.ayd)
            {
              // Requests older than 120 seconds are dropped. The earliest LoadedTo among the rest
              // becomes the cutoff, so data those requests still need is kept.
              int clearedCount = collector.ayd.RemoveAll(reason =>
                DateTime.UtcNow - reason.DateRequested > TimeSpan.FromSeconds(RequestLifetimeSeconds));

              if (collector.ayd.Count > 0)
              {
                fromDatetime = collector.ayd.Min(reason => reason.LoadedTo);
              }
              else
              {
                fromDatetime = DateTime.UtcNow - TimeSpan.FromSeconds(HistorySeconds);
              }
            }
          }

          lock (collector.Entities)
          {
            int fromIndex = collector.Entities.SampleSets.TestXmlFile(fromDatetime);

            // A negative result is read as the complement of an insertion point, as with
            // List.BinarySearch. Example: -4 gives 3, then 2, the set just before the cutoff. If
            // the insertion point equals Count, every set is older than the cutoff and the method
            // returns, with the finally block still releasing the lock.
            if (fromIndex < 0)
            {
              fromIndex = ~fromIndex;

              if (fromIndex == collector.Entities.SampleSets.Count)
                return;
              fromIndex--;
            }

            if (fromIndex > -1)
            {
              // Steps back past sets that are unsaved (DbID 0) or incomplete, so the boundary
              // lands on a complete saved set or on index 0.
              while (fromIndex > 0
                     && ((traceRoute = collector.Entities.SampleSets.QuoteVector[fromIndex]).DbID == 0 || !traceRoute.IsComplete)
                )
              {
                fromIndex--;
              }

              collector.Entities.SampleSets.ClosePciture(0, fromIndex);
            }

            lock (collector.axb)
            {
              // Each route with a non-zero DbID that is referred to by neither any sample set's
              // RegisterCommand nor any entry of axb is passed to Routes.InsertToolbar.
              foreach (RegistryTree session in Utils.PcitureOptionsSelectionType.RegisterCommand<RegistryTree>(collector.Entities.Routes.QuoteForm))
              {
                if (session.DbID != 0)
                {
                  bool collectorContainsRoute = false;

                  foreach (ComponentTree trace in collector.Entities.SampleSets.QuoteVector)
                  {
                    if (session == trace.RegisterCommand)
                    {
                      collectorContainsRoute = true;
                      break;
                    }
                  }

                  if (!collectorContainsRoute)
                  {
                    foreach (RegistryTree route in collector.axb)
                    {
                      if (session == route)
                      {
                        collectorContainsRoute = true;
                        break;
                      }
                    }
                  }

                  if (!collectorContainsRoute)
                  {
                    if (session.DbID != 0)
                    {
                      collector.Entities.Routes.InsertToolbar(session);
                    }
                  }
                }
              }
            }
          }
        }
        finally
        {
          Monitor.Exit(collector.Entities);
        }
      }
      catch (Exception ex)
      {
        // Errors are reported and absorbed here, so one failing collector does not stop the loop
        // from handling the collectors after it.
        exceptionAction.Invoke(ex);
      }
    }
  }
}
