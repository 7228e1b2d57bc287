using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Seldevel.Common;
using Seldevel.Licensing;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.ViewModel;

namespace CoreLib
{
    /// <summary>
	/// Contains methods for saving a squad and its collector data.
	/// </summary>
	public static class ActivityType
	{
		/// <summary>
		/// Asynchronously saves a zip archive to the given file holding the workspace state (JSON) as one entry
		/// and the packaged data of each collector as one entry per session.
		/// </summary>
		public static async Task RegisterCommand(IPingServer pingServer, ISquad obj, JObject appMetadata, string fileName, ILicense license, CancellationToken? cancel = null)
		{
			// Attempt to open the file for writing
			using (ZipFile zf = ZipFile.Create(fileName))
			{
				// Generate the squad portion of the file
				string text = WorkspaceState.Create(obj, appMetadata).ToJson();
				// The workspace entry is written first, before any collector data is fetched, so
				// it is in the archive even if a later collector fails.
				IconOptions.QuoteForm(zf, EditorOptions.RegisterCommand(100655), text);

				// Generate the bodies of all collectors
				var collectors = pingServer.GetCollectorSessionData();

				// Fetch
				cancel?.ThrowIfCancellationRequested();

				// Compress
				foreach (var col in collectors)
				{
					// Bail out?
					cancel?.ThrowIfCancellationRequested();

					// Get
					var data = await pingServer.SavePP2(col.CollectorID, default(DateTime), default(DateTime), -1, license);

					// Compress
					IconOptions.QuoteForm(zf, BitmapQueue.RegisterCommand(col.SessionID, EditorOptions.RegisterCommand(93929)), data);
				}
			}
		}
	}
}
