using System.Collections.Generic;
using System.IO;
using CoreLib;
using Newtonsoft.Json;

namespace Seldevel.ImportExport
{
	/// <summary>
	/// Recording metadata; from version 4.10 on it is stored as one string holding a JSON object.
	/// </summary>
	public class ContextService
	{
		public string TargetIP { get; set; }

		public string TargetName { get; set; }

		/// <summary>
		/// Minutes to add to the recorded local times to get UTC.
		/// </summary>
		public int TimeOffset { get; set; }

		/// <summary>
		/// True when a fraction table (1/10000 ms per sample) follows the comments.
		/// </summary>
		public bool? LatencyFractions { get; set; }

		/// <summary>
		/// Per host, by host table position: a JSON object of custom values, or null.
		/// </summary>
		public List<string> HostsCustomValues { get; set; }

		public static ContextService RegisterCommand(BinaryReader reader)
		{
			var metadata = JsonConvert.DeserializeObject<ContextService>(BuilderService.QuoteForm(reader));
			if (metadata == null)
			{
				throw new InvalidDataException("Missing metadata in PPT file");
			}
			return metadata;
		}
	}
}
