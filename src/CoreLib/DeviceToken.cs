/*
 * Collects diagnostic text from a ping server, a license service, files under a data folder and
 * the cloud server settings, holding no state between calls. Most probes hand their work as a
 * delegate to Utils.MethodEventArgsSelectionType.RegisterCommand, together with a timeout span of
 * 2.5 to 5 seconds and the caller's token. Most failures come back as text lines instead of
 * exceptions, so one broken probe does not empty a whole report. SearchStore runs three cloud
 * sections in a fixed order. ProcessResource is the only method that explicitly rethrows
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using Seldevel.Settings.Server;

namespace CoreLib
{
	public static class DeviceToken
	{
		public static async Task<string> RegisterCommand(IPingServer set, CancellationToken cancellationToken)
		{
			try
			{
				// If this call raises OperationCanceledException, the first catch returns a fixed
				// text. Any other exception returns a line built from the exception message.
				return await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					string[] databaseIntegrity = set.GetDatabaseIntegrity();
					// The integrity entries are joined with a separator into one string, then
					// passed to BitmapQueue.RegisterCommand along with a looked-up label.
					return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153101), string.Join(EditorOptions.RegisterCommand(58322), databaseIntegrity));
				}, TimeSpan.FromSeconds(5.0), cancellationToken);
			}
			catch (OperationCanceledException)
			{
				return EditorOptions.RegisterCommand(153130);
			}
			catch (Exception ex)
			{
				return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153247), ex.Message);
			}
		}

		public static async Task<string[]> IncreaseConnection(ILicenseService licenseService, CancellationToken cancellationToken)
		{
			try
			{
				return await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					return licenseService.GetDebugInfo(true, true);
				}, TimeSpan.FromSeconds(2.5), cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Both failure paths return a one-element array, so callers always get an array to
				// enumerate and never a null.
				return new string[] { EditorOptions.RegisterCommand(153348) };
			}
			catch (Exception ex)
			{
				return new string[] { BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153455), ex.Message) };
			}
		}

		public static async Task<string> QuoteForm(IPingServer set, CancellationToken cancellationToken)
		{
			try
			{
				return await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					// The queued and running counts come from two separate calls, so they may
					// reflect slightly different moments.
					int ticketsQueued = set.CollectorCount();
					int ticketsRunning = set.RunningCollectorCount();
					return string.Format(EditorOptions.RegisterCommand(153544), new object[]
					{
						ticketsQueued,
						ticketsRunning
					});
				}, TimeSpan.FromSeconds(2.5), cancellationToken);
			}
			catch (OperationCanceledException)
			{
				return EditorOptions.RegisterCommand(153627);
			}
			catch (Exception ex)
			{
				return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153736), ex.Message);
			}
		}

		/// <summary>
		/// Returns an empty string when the file is absent. That is distinct from the fixed text
		/// used for TimeoutException.
		/// </summary>
		public static async Task<string> ShowIcon(string dataFolder, CancellationToken cancellationToken)
		{
			string retVal = "";
			try
			{
				// The size text written to retVal inside the delegate is replaced by the awaited
				// result. OperationCanceledException is not a TimeoutException, so cancellation
				// falls into the general catch and becomes an error line.
				retVal = await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					string tempFolder = Path.Combine(dataFolder, EditorOptions.RegisterCommand(18586));
					if (!File.Exists(tempFolder))
					{
						return string.Empty;
					}
					FileInfo fileInfo = new FileInfo(tempFolder);
					long length = fileInfo.Length;
					// The file length in bytes is turned into text by the formatting helper. The
					// arguments 2 and the looked-up unit text are passed through unchanged.
					retVal = Utils.ToolbarContextSelectionType.RegisterCommand(length, 2, EditorOptions.RegisterCommand(1743));
					return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153829), retVal);
				}, TimeSpan.FromSeconds(3.0), cancellationToken);
			}
			catch (TimeoutException)
			{
				retVal = EditorOptions.RegisterCommand(153866);
			}
			catch (Exception arg)
			{
				retVal = BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153981), arg.Message);
			}
			return retVal;
		}

		/// <summary>
		/// Mirrors ShowIcon, but measures a directory instead of a single file. It returns an empty
		/// string when the directory does not exist.
		/// </summary>
		public static async Task<string> InsertToolbar(string dataFolder, CancellationToken cancellationToken)
		{
			string retVal = "";
			try
			{
				retVal = await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					string pluginFolder = Path.Combine(dataFolder, EditorOptions.RegisterCommand(11311));
					if (!Directory.Exists(pluginFolder))
					{
						return string.Empty;
					}
					DirectoryInfo dirInfo = new DirectoryInfo(pluginFolder);
					// The DirectoryInfo overload of the helper takes the same 2 and unit-text
					// arguments as the file-size call in ShowIcon.
					retVal = Utils.ToolbarContextSelectionType.IncreaseConnection(dirInfo, 2, EditorOptions.RegisterCommand(1743));
					return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(154100), retVal);
				}, TimeSpan.FromSeconds(3.0), cancellationToken);
			}
			catch (TimeoutException)
			{
				retVal = EditorOptions.RegisterCommand(154145);
			}
			catch (Exception arg)
			{
				retVal = BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(154256), arg.Message);
			}
			return retVal;
		}

		/// <summary>
		/// Loads the cloud settings once and shares them between the two settings-based sections.
		/// The order of the output is fixed: the Magneto section, then the Sentinel section, then
		/// the session list.
		/// </summary>
		public static async Task<string[]> SearchStore(string dataFolder, IPingServer maghubapp, CancellationToken cancellationToken)
		{
			List<string> retVal = new List<string>();
			try
			{
				CloudServerSettings cloudSettings = new SettingStorage(dataFolder, MethodType.reasonEnabled).GetServerSettings().CloudServerSettings;
				retVal.AddRange(await DeviceToken.DisconnectCondition(cloudSettings, maghubapp, cancellationToken));
				retVal.AddRange(await DeviceToken.CloneStream(cloudSettings, maghubapp, cancellationToken));
				retVal.AddRange(await DeviceToken.SaveFunction(maghubapp, cancellationToken));
			}
			catch (Exception ex)
			{
				retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(154371), ex.Message));
			}
			return retVal.ToArray();
		}

		public static async Task<List<string>> SaveFunction(IPingServer set, CancellationToken cancellationToken)
		{
			// The list starts with a header entry, so even an empty session array or an exception
			// still returns at least one line.
			List<string> retVal = new List<string>
			{
				EditorOptions.RegisterCommand(154458)
			};
			try
			{
				// The token passed to Task.Run only stops the work from starting if cancellation
				// is already requested. After that, cancellation is checked once per session in
				// the loop below.
				ICloudConnectSessionInfo[] cloudConnectSessionInfos = await Task.Run(() => set.GetCloudConnectSessionInfos(), cancellationToken);
				for (int i = 0; i < cloudConnectSessionInfos.Count<ICloudConnectSessionInfo>(); i++)
				{
					ICloudConnectSessionInfo cloudConnectSessionInfo = cloudConnectSessionInfos[i];
					if (cancellationToken.IsCancellationRequested)
					{
						// Breaking out keeps the lines already formatted, so a cancelled run
						// returns a partial list rather than throwing.
						break;
					}
					retVal.Add(string.Format(EditorOptions.RegisterCommand(154501), new object[]
					{
						cloudConnectSessionInfo.OriginalTarget,
						cloudConnectSessionInfo.Status,
						cloudConnectSessionInfo.SessionUniqueID,
						cloudConnectSessionInfo.HubSessionID,
						BitmapQueue.RegisterCommand(cloudConnectSessionInfo.LastSampleSetCollectedDateTime.ToLongDateString(), cloudConnectSessionInfo.LastSampleSetCollectedDateTime.ToLongTimeString()),
						BitmapQueue.RegisterCommand(cloudConnectSessionInfo.LastSampleSetPersistedDateTime.ToLongDateString(), cloudConnectSessionInfo.LastSampleSetPersistedDateTime.ToLongTimeString()),
						cloudConnectSessionInfo.LastSampleSetDbId
					}));
				}
			}
			catch (Exception ex)
			{
				retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(154845), ex.Message));
			}
			return retVal;
		}

		public static async Task<List<string>> DisconnectCondition(CloudServerSettings cloudSettings, IPingServer maghubapp, CancellationToken cancellationToken)
		{
			List<string> retVal = new List<string>();
			try
			{
				// The sentinel list is fetched before the timed delegate runs, so it is not
				// bounded by the 3-second span.
				IEnumerable<ClientSentinelInfo> sentinelInfos = await maghubapp.GetSentinels();
				List<ClientSentinelInfo> sentinels = sentinelInfos.ToList<ClientSentinelInfo>();
				// The delegate adds to the same list object that retVal already holds. If it fails
				// partway, the lines it added are kept, and the catch appends the error after
				// them.
				retVal = await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					retVal.Add(string.Format(EditorOptions.RegisterCommand(154938), cloudSettings.IsMagnetoClient));
					// The connection details and the sentinel entries are added only for a Magneto
					// client. Otherwise the section is just the flag line.
					if (cloudSettings.IsMagnetoClient)
					{
						IMagnetoConnectionInfo magnetoConnectionInfo = maghubapp.GetMagnetoConnectionInfo().GetAwaiter().GetResult();
						retVal.Add(string.Format(EditorOptions.RegisterCommand(154985), magnetoConnectionInfo.OpenMagnetoSessions));
						retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155028), magnetoConnectionInfo.ConnectionState.ToString()));
						retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155083), magnetoConnectionInfo.LastConnectionErrorMessage));
						if (sentinels.Any<ClientSentinelInfo>())
						{
							sentinels.ForEach(delegate(ClientSentinelInfo sentinel)
							{
								retVal.Add(sentinel.GetDebugInfoString());
							});
						}
					}
					return retVal;
				}, TimeSpan.FromSeconds(3.0), cancellationToken);
			}
			catch (Exception ex)
			{
				retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155146), ex.Message));
			}
			return retVal;
		}

		/// <summary>
		/// Sentinel counterpart of DisconnectCondition, with the same shared-list behaviour.
		/// </summary>
		public static async Task<List<string>> CloneStream(CloudServerSettings cloudSettings, IPingServer maghubapp, CancellationToken cancellationToken)
		{
			List<string> retVal = new List<string>();
			try
			{
				retVal = await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
				{
					retVal.Add(string.Format(EditorOptions.RegisterCommand(155223), cloudSettings.IsSentinelClient));
					if (cloudSettings.IsSentinelClient)
					{
						// The agent name and link ID are each skipped when null or empty, so the
						// section can have from four to six lines.
						if (!string.IsNullOrEmpty(cloudSettings.AgentName))
						{
							retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155272), cloudSettings.AgentName));
						}
						if (!string.IsNullOrEmpty(cloudSettings.AgentLinkID))
						{
							retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155303), cloudSettings.AgentLinkID));
						}
						ISentinelConnectionInfo sentinelConnectionInfo = maghubapp.GetSentinelConnectionInfo().GetAwaiter().GetResult();
						retVal.Add(string.Format(EditorOptions.RegisterCommand(155354), sentinelConnectionInfo.OpenSentinelSessions));
						retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155399), sentinelConnectionInfo.ConnectionState.ToString()));
						retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155456), sentinelConnectionInfo.LastConnectionErrorMessage));
					}
					return retVal;
				}, TimeSpan.FromSeconds(3.0), cancellationToken);
			}
			catch (Exception ex)
			{
				retVal.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(155521), ex.Message));
			}
			return retVal;
		}

		/// <summary>
		/// Input record for ProcessResource. Path is a base file path that gets each probed suffix
		/// appended, and Description labels the output line.
		/// </summary>
		public class XmlFileType
		{
			public string Path { get; set; }

			public string Description { get; set; }
		}

		/// <summary>
		/// For each entry, checks the bare path and two suffixed variants. Existing variants are
		/// reported with their sizes, and entries with no existing variant are dropped. For
		/// example, if only Path and Path plus the first suffix exist, the line holds two size
		/// texts joined by the separator.
		/// </summary>
		public static async Task<string> ProcessResource(IEnumerable<DeviceToken.XmlFileType> xmlFileTypes, CancellationToken cancellationToken)
		{
			List<string> retVal = new List<string>();
			// The empty first element makes the bare path itself one of the candidates.
			string[] extensions = new string[]
			{
				"",
				EditorOptions.RegisterCommand(155609),
				EditorOptions.RegisterCommand(155618)
			};
			using (IEnumerator<DeviceToken.XmlFileType> enumerator = xmlFileTypes.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					DeviceToken.XmlFileType xmlFileType = enumerator.Current;
					try
					{
						string str = await Utils.MethodEventArgsSelectionType.RegisterCommand(() =>
						{
							string path = xmlFileType.Path;
							string header = BitmapQueue.RegisterCommand(xmlFileType.Description, EditorOptions.RegisterCommand(155600));
							bool found = false;
							List<string> sizes = new List<string>();
							for (int i = 0; i < extensions.Count<string>(); i++)
							{
								string extension = extensions[i];
								try
								{
									string filepath = BitmapQueue.RegisterCommand(path, extension);
									if (File.Exists(filepath))
									{
										FileInfo fileInfo = new FileInfo(filepath);
										sizes.Add(BitmapQueue.RegisterCommand(Utils.ToolbarContextSelectionType.RegisterCommand(fileInfo.Length, 1, ""), extension));
										found = true;
									}
								}
								catch
								{
								}
							}
							if (!found)
							{
								// A null result tells the caller below to skip this entry
								// entirely.
								return null;
							}
							return BitmapQueue.RegisterCommand(header, string.Join(EditorOptions.RegisterCommand(153088), sizes));
						}, TimeSpan.FromSeconds(2.5), cancellationToken);
						if (str != null)
						{
							retVal.Add(str);
						}
					}
					catch (OperationCanceledException)
					{
						retVal.Add(GroupManager.RegisterCommand(EditorOptions.RegisterCommand(155627), xmlFileType.Description, EditorOptions.RegisterCommand(155698)));
					}
					catch (Exception ex)
					{
						retVal.Add(FileLoader.RegisterCommand(EditorOptions.RegisterCommand(155747), xmlFileType.Description, EditorOptions.RegisterCommand(155796), ex.Message));
					}
					// This check runs after the per-entry lines are recorded, so cancellation
					// stops the loop and throws to the caller. The lines collected so far are
					// discarded instead of being joined.
					cancellationToken.ThrowIfCancellationRequested();
				}
			}
			return string.Join(EditorOptions.RegisterCommand(304), retVal);
		}
	}
}
