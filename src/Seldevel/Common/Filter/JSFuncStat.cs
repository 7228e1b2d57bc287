using Newtonsoft.Json.Linq;
using Seldevel.Model;

namespace Seldevel.Common.Filter
{
	/// <summary>
	/// A stat column computed by a script; SourceConfig is the column's JSON config.
	/// </summary>
	public interface IJSFuncStat : IHostStatDef
	{
		JObject SourceConfig { get; }
	}

	public static class Config
	{
		/// <summary>
		/// The JSON config of a scripted stat column; null for other columns.
		/// </summary>
		public static JObject GetSourceCfg(IHostStatDef statDef)
		{
			return (statDef as IJSFuncStat)?.SourceConfig;
		}
	}
}
