/*
 * Collector configuration kept as settings properties with declared defaults, plus packet
 * generator settings held two ways: a JSON snapshot that is stored, and a typed object built from
 * it. The typed object is built lazily from PingTypeID and the JSON. OnSerializing writes the
 * built object back into the JSON. CopyFrom rebuilds the JSON from the source and clears the built
 * object, so the next read rebuilds it.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Seldevel.Common;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace Seldevel.Controller
{
	[MetaUI.MetaSettingOption(MetaUI.MemberInclusion.OptOut)]
	public class CollectorSettings : SettingsBase
	{
		public CollectorSettings()
		{
		}

		public CollectorSettings(string pingTypeID, TimeSpan traceInterval, byte maxHops, int maxTraceCount, TimeSpan timeToRun, TimeSpan timeout, TimeSpan interHopDelay, string dataFolder, DateTime scheduleDatime, RepeatAt scheduleRepeat)
		{
			this.PingTypeID = pingTypeID;
			this.TraceInterval = traceInterval;
			this.MaxHops = maxHops;
			this.MaxTraceCount = maxTraceCount;
			this.TimeToRun = timeToRun;
			this.Timeout = timeout;
			this.InterHopDelay = interHopDelay;
			this.DataFolder = dataFolder;
		}

		[Setting]
		public string PingTypeID { get; set; }

		[Setting(typeof(TimeSpan), "0:00:05:00.0")]
		public TimeSpan AggregationBucketSize { get; set; }

		/// <summary>
		/// CopyFrom assigns this property itself, and only on the first copy into an instance.
		/// </summary>
		[Setting(typeof(TimeSpan), "0:00:00:02.5", CanCopy = false)]
		public TimeSpan TraceInterval { get; set; }

		[Setting((byte)35, ProductOS.NotSpecified, true)]
		public byte MaxHops { get; set; }

		[Setting(0, ProductOS.NotSpecified, true)]
		public int MaxTraceCount { get; set; }

		[Setting(typeof(TimeSpan), "0:00:00:00.0")]
		public TimeSpan TimeToRun { get; set; }

		[Setting(typeof(TimeSpan), "0:00:00:03.0")]
		public TimeSpan Timeout { get; set; }

		[Setting(typeof(TimeSpan), "0:00:00:00.00")]
		public TimeSpan InterHopDelay { get; set; }

		[Setting]
		public string DataFolder { get; set; }

		// Packet gen settings

		[Setting(56, ProductOS.NotSpecified, true)]
		public int PacketSize { get; set; }

		/// <summary>
		/// Stays true until the first CopyFrom call completes.
		/// </summary>
		private bool _firstCopy = true;
		/// <summary>
		/// Null means not yet built, or cleared by CopyFrom; the PacketGenSettings getter then
		/// rebuilds it.
		/// </summary>
		private IPacketGeneratorSettings _packetGenSettings;

		public IPacketGeneratorSettings PacketGenSettings
		{
			get
			{
				if (_packetGenSettings == null)
					InitPacketGenSettings();

				return _packetGenSettings;
			}
			set { _packetGenSettings = value; }
		}

		/// <summary>
		/// Needs at least one registered generator, since both fallbacks take the first entry.
		/// </summary>
		private void InitPacketGenSettings()
		{
			PacketGenInfo info = null;

			// With no PingTypeID, the first registered generator is chosen and its ID is stored
			// back, so later reads resolve the same generator.
			if (String.IsNullOrEmpty(this.PingTypeID))
			{
				info = PacketGeneratorFactory.RegisteredPacketGenerators[0];
				this.PingTypeID = info.ID;
			}
			else
				info = PacketGeneratorFactory.RegisteredPacketGenerators.FirstOrDefault(i => i.ID == this.PingTypeID);

			// An unknown PingTypeID also falls back to the first generator, but here PingTypeID is
			// left as it was.
			if (info == null)
				info = PacketGeneratorFactory.RegisteredPacketGenerators.First();

			// Default settings
			IPacketGeneratorSettings newSettings = info.CreateSettings(info);

			// Stored JSON wins over the defaults; only a missing snapshot is seeded from the
			// generator's defaults.
			if (this.PacketGenSettingsJSON == null)
			{
				this.PacketGenSettingsJSON = newSettings.SerializeAsJObject();
			}

			// Deserializes into the concrete type of the chosen generator's settings, so the
			// result matches that generator.
			_packetGenSettings = (IPacketGeneratorSettings)Deserialize(PacketGenSettingsJSON, newSettings.GetType());
		}

		[Setting]
		[MetaUI.MetaSettingIgnore]
		public JObject PacketGenSettingsJSON { get; set; }

		[Setting(true, ProductOS.NotSpecified, true)]
		public bool AllowPacketFragmentation { get; set; }

		[Setting]
		public string NetworkInterface { get; set; }

		[Setting]
		public bool FinalHopOnly { get; set; }

		[Setting]
		public byte TosDSCPHeaderByte { get; set; }

		[Setting(-1, ProductOS.NotSpecified, true)]
		public int StartingHop { get; set; }

		[Setting]
		public bool UseNonThreadingNameLookups { get; set; }

		[Setting(100, ProductOS.NotSpecified, true)]
		public int MaxConcurrentRequests { get; set; }

		// Advanced follow on settings

		[Setting(AdvancedCargo.Default, ProductOS.NotSpecified, true)]
		public AdvancedCargo AdvCargo { get; set; }

		[Setting]
		public string AdvCargoValue { get; set; }

		[Setting]
		public string AdvCargoFilePath { get; set; }

		/// <summary>
		/// Default cargo yields an empty array; any other mode yields the UTF-8 bytes of
		/// AdvCargoValue, and AdvCargoFilePath is not read here.
		/// </summary>
		[MetaUI.MetaSettingIgnore]
		public Byte[] GetCargoValue()
		{
			if (this.AdvCargo != AdvancedCargo.Default)
				return System.Text.Encoding.UTF8.GetBytes(this.AdvCargoValue);

			return new byte[0];
		}

		/// <summary>
		/// Unlike its neighbours, carries no Setting attribute.
		/// </summary>
		public string ConfigurationID { get; set; }

		/// <summary>
		/// One localized line per core setting; durations other than TimeToRun are shown in
		/// milliseconds with two decimals, so a 2.5 s TraceInterval gives "2500.00".
		/// </summary>
		public string[] ToText()
		{
			var results = new System.Collections.Generic.List<string>
			{
				String.Format(LocalResources.Localized_Compat_AEFA, this.PingTypeID),
			};

			results.Add(String.Format(LocalResources.Localized_Compat_AEFE, this.TraceInterval.TotalMilliseconds.ToString("F2")));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFF, this.MaxHops));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFJ, this.MaxTraceCount.ToString("F2")));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFP, this.TimeToRun));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFQ, this.Timeout.TotalMilliseconds.ToString("F2")));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFR, this.InterHopDelay.TotalMilliseconds.ToString("F2")));
			results.Add(String.Format(LocalResources.Localized_Compat_AEFO, this.DataFolder));

			return results.ToArray();
		}

		/// <summary>
		/// Runs only if the typed settings were built; otherwise the JSON already held is kept as
		/// is.
		/// </summary>
		public override void OnSerializing()
		{
			if (_packetGenSettings != null)
				this.PacketGenSettingsJSON = _packetGenSettings.SerializeAsJObject();
		}

		public override void CopyFrom(SettingsBase copyFrom)
		{
			// The cast throws if the source is not a CollectorSettings.
			var copyFromSettings = (CollectorSettings)copyFrom;
			// Cleared so the next PacketGenSettings read rebuilds from the JSON set below.
			_packetGenSettings = null;

			if (copyFromSettings.PacketGenSettingsJSON != null)
				this.PacketGenSettingsJSON = JObject.FromObject(copyFromSettings.PacketGenSettingsJSON);
			else if (copyFromSettings.PacketGenSettings != null)
				this.PacketGenSettingsJSON = copyFromSettings.PacketGenSettings.SerializeAsJObject();
			else
				this.PacketGenSettingsJSON = new Newtonsoft.Json.Linq.JObject();

			base.CopyFrom(copyFrom);

			// Only do once
			if (_firstCopy)
			{
				// Later copies leave this instance's TraceInterval unchanged.
				this.TraceInterval = copyFromSettings.TraceInterval;
				_firstCopy = false;
			}
		}
	}
}
