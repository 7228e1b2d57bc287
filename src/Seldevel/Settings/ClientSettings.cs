/*
 * Client settings owning general, internet and per-profile configuration sections. Initialize
 * guarantees at least one configuration, and the lookup methods fall back to the first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using Seldevel.Common;
using Seldevel.Utils;

namespace Seldevel.Settings
{
	public class ClientSettings : SettingsBase
	{
		public ClientSettings()
		{
			Configurations = new List<ClientConfiguration>();
			General = new GeneralSettings();
			Internet = new InternetSettings();
		}

		[Setting]
		public GeneralSettings General
		{
			get;
			set;
		}

		[Setting]
        public InternetSettings Internet
		{
			get;
			set;
		}

		#region Properties that belong to specific child configurations

		[Setting]
		public List<ClientConfiguration> Configurations
		{
			get;
			set;
		}

		#endregion

		/// <summary>
		/// A configuration is added only when the list is empty, and it gets a new Guid each time,
		/// so the default's ID is not stable until the list is saved.
		/// </summary>
		public override void Initialize()
		{
			//we always want there to be a default configuration
			if (Configurations.Count == 0)
			{
				var defaultConfiguration = new ClientConfiguration(new SharedConfiguration());
				defaultConfiguration.Name = EditorOptions.RegisterCommand(7686);
				defaultConfiguration.ID = Guid.NewGuid().ToString();
				Configurations.Add(defaultConfiguration);
			}
		}

		public ClientConfiguration GetDefaultConfiguration()
		{
			return Configurations.FirstOrDefault();
		}

		/// <summary>
		/// An empty or unknown ID falls back to the first configuration. Example: with IDs "a" and
		/// "b", asking for "c" returns "a". The result is null only when the list is empty, for
		/// example before Initialize runs.
		/// </summary>
		public ClientConfiguration GetConfiguration(string configID)
		{
			if (!string.IsNullOrEmpty(configID))
			{
				var result = Configurations.FirstOrDefault(c => c.ID == configID);
				return result ?? GetDefaultConfiguration();
			}

			return GetDefaultConfiguration();
		}
	}
}
