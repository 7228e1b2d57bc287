using Newtonsoft.Json;
using MetaUI;

namespace Seldevel.Settings
{
	/// <summary>
	/// DoSomeCoolMacThing carries no [Setting] attribute, unlike the inherited settings.
	/// </summary>
	public class MacSettings : WorkStationSettings
	{
        /// <summary>
        /// Constructor.
        /// </summary>

        public MacSettings()
		{
		}

        /// <summary>
        /// A Mac specific setting.
        /// </summary>

        public bool DoSomeCoolMacThing { get; set; }
    }
}
