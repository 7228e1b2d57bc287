using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
	/// <summary>
	/// The IPingServer members and helpers the other parts call but do not declare: collectors,
	/// squads, summaries, settings, the aggregation process and shutdown.
	/// </summary>
	public partial class PingServer
	{
		public event AggregationProcessStateChanged AggregationProcessStateChanged;

		/// <summary>
		/// Collectors waiting for sample-set aggregation; one runs at a time.
		/// </summary>
		private readonly BlockingCollection<Collector> aggregationQueue = new BlockingCollection<Collector>();
		private Seldevel.Model.ProgressInfo aggregationProgress;
		private bool disposed;

		public bool IsPersistenceInitialized()
		{
			return builderEvents != null;
		}

		private Task<byte[]> CommandAdapter(string collectorID, DateTime startTime, DateTime endTime, int maxSampleCount, ILicense license)
		{
			return ViewLayout(maxSampleCount, license, startTime, endTime, collectorID);
		}

		// OptionsSite callbacks: failures, the licence mode, the collectors to trim.
		private void CleanBitmap(Exception ex)
		{
			CloseNode(ex);
		}

		private LicenseStatusMode GeneratePackage()
		{
			return EffectiveMode();
		}

		private Collector[] RemoveDeployment()
		{
			return Collectors.Values.Concat(bdz.Values).ToArray();
		}

		/// <summary>
		/// The collector's persistence state changed: its squad row is written again.
		/// </summary>
		private void FreeTreeNode(Collector collector)
		{
			ShowToolbox(collector);
		}

		/// <summary>
		/// Queues a restored collector for sample-set aggregation.
		/// </summary>
		private void ClearPage(Collector collector)
		{
			if (!aggregationQueue.IsAddingCompleted)
			{
				aggregationQueue.Add(collector);
			}
		}

		/// <summary>
		/// Starts the aggregation worker: it takes queued collectors one at a time, announces the
		/// start and end of each run and keeps the run's progress for GetAggregationProcessInfo.
		/// </summary>
		private void SortMenuItem()
		{
			Task.Factory.StartNew(() =>
			{
				try
				{
					foreach (Collector collector in aggregationQueue.GetConsumingEnumerable(cancellationTokenSource.Token))
					{
						if (collector.Status == CollectorStatus.Closed)
						{
							continue;
						}
						aggregationProgress = new Seldevel.Model.ProgressInfo(Transport);
						AggregationProcessStateChanged?.Invoke(new AggregationProcessState { Started = true });
						try
						{
							collector.ProcessSampleSetAggregation(aggregationProgress);
						}
						catch (Exception ex)
						{
							CloseNode(ex);
						}
						finally
						{
							aggregationProgress = null;
							AggregationProcessStateChanged?.Invoke(new AggregationProcessState { Started = false });
						}
					}
				}
				catch (OperationCanceledException)
				{
				}
			}, TaskCreationOptions.LongRunning);
		}

		public IProgressInfo GetAggregationProcessInfo()
		{
			return aggregationProgress;
		}

		private ICloudConnectSessionInfo ExitPartition(Collector collector)
		{
			CloudConnectSessionInfo info = new CloudConnectSessionInfo
			{
				OriginalTarget = collector.ShowIcon.OriginalTarget,
				SessionUniqueID = collector.SessionID,
				HubSessionID = collector.CloneStream,
				Status = collector.aya
			};
			lock (collector.Entities)
			{
				int count = collector.Entities.SampleSets.Count;
				if (count > 0)
				{
					info.LastSampleSetCollectedDateTime = collector.Entities.SampleSets.QuoteVector[count - 1].TraceDatime;
				}
				for (int i = count - 1; i >= 0; i--)
				{
					ComponentTree sampleSet = collector.Entities.SampleSets.QuoteVector[i];
					if (sampleSet.DbID != 0)
					{
						info.LastSampleSetDbId = sampleSet.DbID;
						info.LastSampleSetPersistedDateTime = sampleSet.TraceDatime;
						break;
					}
				}
			}
			return info;
		}

		private void RaiseCloudConnectMessage(string message)
		{
			bdt?.Invoke(new CloudConnectMessageArgs { Type = CloudConnectMessageType.categoryEnabled, Message = message });
		}

		/// <summary>
		/// A product link that is no config link: the cloud activation command enables this machine
		/// as a magneto from its licence (EnableMagnetoFromLicense keeps the licence checks); any
		/// other link is refused.
		/// </summary>
		private async Task TestXmlFile(string url)
		{
			if (!url.StartsWith(SettingStorage.ENABLE_CONTROLLER_COMMAND, StringComparison.OrdinalIgnoreCase))
			{
				throw new CloudConnectConfigException(url);
			}
			RaiseCloudConnectMessage(await EnableMagnetoFromLicense(System.Environment.MachineName));
		}

		private void ExtractDomain(Exception ex)
		{
			bdq?.Invoke(ex);
		}

		// Used by AlertSystem.
		public Collector FindCollector(string sessionID)
		{
			return Collectors.Values.Concat(bdz.Values).FirstOrDefault(collector => collector.SessionID == sessionID);
		}

		public Collector GetCollector(string sessionID)
		{
			return FindCollector(sessionID) ?? ResolveWindow(sessionID, true);
		}

		public Collector RemoveCollector(string collectorID)
		{
			Collector collector;
			if (Collectors.TryRemove(collectorID, out collector) || bdz.TryRemove(collectorID, out collector))
			{
				return collector;
			}
			return null;
		}

		public void CloseCollector(string collectorID)
		{
			NavigateConfig(collectorID);
		}

		/// <summary>
		/// Closes every collector of this server, sentinel collectors included, without waiting.
		/// </summary>
		public void CloseCollectors()
		{
			foreach (Collector collector in Collectors.Values.Concat(bdz.Values).ToList())
			{
				if (collector.Status != CollectorStatus.Closed)
				{
					collector.Close(true);
				}
			}
		}

		public void CloseAdHocsSessions()
		{
			foreach (Collector collector in Collectors.Values.ToList())
			{
				if (collector.GetPersistenceMode() == SessionPersistenceMode.AdHoc && collector.Status != CollectorStatus.Closed)
				{
					collector.Close(false);
				}
			}
		}

		public ICollectorSessionData[] GetCollectorSessionData()
		{
			return Collectors.Values.Select(collector => (ICollectorSessionData)new CollectorSessionData { CollectorID = collector.CollectorID, SessionID = collector.SessionID }).ToArray();
		}

		public string[] GetDatabaseIntegrity()
		{
			return IsPersistenceInitialized() ? builderEvents.JoinCondition() : new string[0];
		}

		// Squads: the saved sets of sessions. The running one is primarySquad.
		private FunctionStack SquadStorage
		{
			get
			{
				if (!IsPersistenceInitialized())
				{
					throw new InvalidOperationException("Persistence is not initialized.");
				}
				return builderEvents.MasterStorage.SquadStorage;
			}
		}

		public ISquad[] GetAllStoredSquads()
		{
			ISquad[] squads = SquadStorage.RegisterCommand();
			foreach (Squad squad in squads.OfType<Squad>())
			{
				squad.IsCurrentlyRunning = primarySquad != null && squad.Guid == primarySquad.Guid;
			}
			return squads;
		}

		public Task<ISquad[]> GetAllStoredSquadsAsync()
		{
			return Task.FromResult(GetAllStoredSquads());
		}

		public ISquad GetRunningSquad()
		{
			return primarySquad;
		}

		public Task<ISquad> GetRunningSquadAsync()
		{
			return Task.FromResult(GetRunningSquad());
		}

		/// <summary>
		/// True when the running squad has collectors and custom host columns are defined.
		/// </summary>
		public bool IsRunningSquadUsingCustomHostValues()
		{
			return primarySquad != null && HasAnyCollectors() && bea.CustomColumnsStatDefs.Count > 0;
		}

		/// <summary>
		/// Closes the running squad and starts an empty one under the description.
		/// </summary>
		public Task<ISquad> StartNewSquad(string description)
		{
			FunctionStack storage = SquadStorage;
			CloseDownSquad();
			Squad squad = new Squad
			{
				Guid = Guid.NewGuid(),
				Description = description,
				CreatedTimestamp = DateTime.UtcNow,
				IsNewlyCreated = true,
				IsCurrentlyRunning = true
			};
			storage.QuoteForm(squad);
			primarySquad = squad;
			SquadListUpdated?.Invoke();
			SquadStartedRunning?.Invoke(squad);
			return Task.FromResult<ISquad>(squad);
		}

		/// <summary>
		/// Closes the running squad and reopens the stored one: each of its sessions is loaded and
		/// given back its configuration, interval and running state.
		/// </summary>
		public Task<OpenSquadResult> OpenSquad(string squadGuid)
		{
			ISquad squad = SquadStorage.ShowIcon(squadGuid);
			if (squad == null)
			{
				return Task.FromResult(new OpenSquadResult { Status = OpenSquadResultStatus.SquadNotFound });
			}
			if (primarySquad != null && primarySquad.Guid == squad.Guid)
			{
				return Task.FromResult(new OpenSquadResult { Status = OpenSquadResultStatus.AlreadyOpen });
			}
			CloseDownSquad();
			primarySquad = squad;
			if (squad is Squad running)
			{
				running.IsCurrentlyRunning = true;
			}
			foreach (SquadSession session in SquadStorage.InsertToolbar(squad.DbID).OfType<SquadSession>())
			{
				Collector collector = ResolveWindow(session.SessionID, true);
				if (collector == null)
				{
					continue;
				}
				if (!string.IsNullOrEmpty(session.ConfigID) && session.ConfigID != Guid.Empty.ToString())
				{
					collector.SetConfiguration(session.ConfigID);
				}
				if (session.TraceInterval > 0)
				{
					collector.TraceInterval = TimeSpan.FromMilliseconds(session.TraceInterval);
				}
				if (session.RunningState == 1)
				{
					collector.Start();
				}
				ShowToolbox(collector);
			}
			SquadStartedRunning?.Invoke(squad);
			return Task.FromResult(new OpenSquadResult { Status = OpenSquadResultStatus.Success });
		}

		public void RenameSquad(string description)
		{
			if (primarySquad == null)
			{
				return;
			}
			primarySquad.Description = description;
			SquadStorage.QuoteForm(primarySquad);
			SquadListUpdated?.Invoke();
		}

		public void RenameOtherSquad(string squadGuid, string description)
		{
			ISquad squad = SquadStorage.ShowIcon(squadGuid);
			if (squad == null)
			{
				return;
			}
			squad.Description = description;
			SquadStorage.QuoteForm(squad);
			if (primarySquad != null && primarySquad.Guid == squad.Guid)
			{
				primarySquad.Description = description;
			}
			SquadListUpdated?.Invoke();
		}

		/// <summary>
		/// The running squad cannot be deleted.
		/// </summary>
		public void DeleteSquad(string squadGuid)
		{
			ISquad squad = SquadStorage.ShowIcon(squadGuid);
			if (squad == null)
			{
				return;
			}
			if (primarySquad != null && primarySquad.Guid == squad.Guid)
			{
				throw new InvalidOperationException("The running squad cannot be deleted.");
			}
			SquadStorage.IncreaseConnection(squad.DbID);
			SquadListUpdated?.Invoke();
		}

		/// <summary>
		/// Closes the running squad's collectors; the squad stays stored.
		/// </summary>
		public void CloseDownSquad()
		{
			CloseCollectors();
			if (primarySquad is Squad squad)
			{
				squad.IsCurrentlyRunning = false;
			}
			primarySquad = null;
		}

		// Summaries: the all-targets summary plus named ones.
		public ISummary GetAllTargetsSummary()
		{
			lock (registryEditors)
			{
				if (registryEditor == null)
				{
					registryEditor = new RegistryEditor(this, true, Transport, string.Empty, Guid.NewGuid().ToString());
				}
				return registryEditor;
			}
		}

		public ISummary CreateNewSummary(string description)
		{
			RegistryEditor summary = new RegistryEditor(this, false, Transport, description, Guid.NewGuid().ToString());
			lock (registryEditors)
			{
				registryEditors.Add(summary);
			}
			SummaryListUpdated?.Invoke();
			return summary;
		}

		/// <summary>
		/// Names the summary with the lowest number no other summary is named.
		/// </summary>
		public ISummary CreateNewSummaryAutoNamed()
		{
			int number = 1;
			lock (registryEditors)
			{
				while (registryEditors.Any(summary => summary.Name == number.ToString()))
				{
					number++;
				}
			}
			return CreateNewSummary(number.ToString());
		}

		public List<ISummaryDetails> GetAllSummaryDetails()
		{
			lock (registryEditors)
			{
				return registryEditors.Select(summary => (ISummaryDetails)new SummaryDetails { UniqueID = summary.UniqueID, Name = summary.Name }).ToList();
			}
		}

		public ISummary FindSummaryByUniqueID(string summaryUniqueID)
		{
			lock (registryEditors)
			{
				if (registryEditor != null && registryEditor.UniqueID == summaryUniqueID)
				{
					return registryEditor;
				}
				return registryEditors.FirstOrDefault(summary => summary.UniqueID == summaryUniqueID);
			}
		}

		public void AddHostToSummary(string summaryUniqueID, string collectorID, int hostID)
		{
			(FindSummaryByUniqueID(summaryUniqueID) as RegistryEditor)?.AddHost(collectorID, hostID);
		}

		public void DeleteSummary(string summaryUniqueID)
		{
			RegistryEditor summary;
			lock (registryEditors)
			{
				summary = registryEditors.FirstOrDefault(item => item.UniqueID == summaryUniqueID);
				if (summary == null)
				{
					return;
				}
				registryEditors.Remove(summary);
			}
			summary.Dispose();
			SummaryListUpdated?.Invoke();
		}

		public void DeleteAllSummaries()
		{
			List<RegistryEditor> summaries;
			lock (registryEditors)
			{
				summaries = registryEditors.ToList();
				registryEditors.Clear();
			}
			foreach (RegistryEditor summary in summaries)
			{
				summary.Dispose();
			}
			SummaryListUpdated?.Invoke();
		}

		public void RenameSummary(string summaryName, string summaryUniqueID)
		{
			(FindSummaryByUniqueID(summaryUniqueID) as RegistryEditor)?.SetName(summaryName);
		}

		public Task<IHostStatDef[]> GetAllHostStatDefs()
		{
			return Task.FromResult(StatDefs.ShowIcon());
		}

		// Settings.
		public MetaUI.MetaSettings GetNewServerConfig()
		{
			return new MetaUI.MetaSettings(SettingStorage.GetServerSettings());
		}

		/// <summary>
		/// The layout of the packet generator with its default settings; null for an unknown one.
		/// </summary>
		public IMetaStuff GetPacketTypeMeta(string genName)
		{
			Seldevel.PacketGenerator.PacketGenInfo info = Seldevel.PacketGenerator.PacketGeneratorFactory.RegisteredPacketGenerators.FirstOrDefault(i => i.ID == genName);
			if (info == null)
				return null;
			IMetaStuff meta = SettingStorage.GetMetaStuff(genName);
			meta.Settings = MetaUI.MetaSettings.Serialize(info.CreateSettings(info));
			return meta;
		}

		public string GetServerVersion()
		{
			return typeof(PingServer).Assembly.GetName().Version.ToString();
		}

		/// <summary>
		/// Stops the workers and the discovery runs done for magnetos, closes the collectors and
		/// summaries and drops the hub clients.
		/// </summary>
		public override void Dispose()
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			cancellationTokenSource.Cancel();
			workSignal.Set();
			aggregationQueue.CompleteAdding();
			lock (menuHelpers)
			{
				foreach (MenuHelper run in menuHelpers.Values)
				{
					run.Dispose();
				}
				menuHelpers.Clear();
			}
			CloseCollectors();
			DeleteAllSummaries();
			registryEditor?.Dispose();
			magHubService?.Dispose();
			base.Dispose();
		}
	}
}
