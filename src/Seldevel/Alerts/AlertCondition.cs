using System;
using CoreLib;
using Jint;
using MetaUI;
using Seldevel.Settings;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Base of the alert conditions. Each sample of the alert's host goes to NewSample, which sets
	/// CurrentConditionState: dataMap (fail) or previousAddress (pass); reasonEnabled means no
	/// state yet, so the alert fires nothing on the first sample.
	/// </summary>
	public abstract class AlertCondition : SettingsBase
	{
		public abstract string TypeID { get; }

		public abstract string TypeName { get; }

		[MetaSettingIgnore]
		public int ConfigID { get; set; }

		[MetaSettingIgnore]
		public string Name { get; set; } = string.Empty;

		[MetaSettingIgnore]
		public Alert Alert { get; set; }

		[MetaSettingIgnore]
		public Collector Collector { get; protected set; }

		[MetaSettingIgnore]
		public Host Host { get; protected set; }

		[MetaSettingIgnore]
		public PingServer PingServer { get; private set; }

		/// <summary>
		/// Script engine of this condition (the MOS equation runs in it).
		/// </summary>
		[MetaSettingIgnore]
		public Engine Engine { get; private set; }

		[MetaSettingIgnore]
		public XmlFileLoader CurrentConditionState { get; set; }

		[MetaSettingIgnore]
		public bool Started { get; private set; }

		/// <summary>
		/// The engine's stat columns.
		/// </summary>
		protected StatDefList StatDefs => PingServer?.StatDefs;

		public void Init(Alert alert, AlertConditionConfig config, Collector collector, Host host, PingServer pingServer, Engine engine)
		{
			Alert = alert;
			ConfigID = config.ID;
			Name = config.Name ?? string.Empty;
			Collector = collector;
			Host = host;
			PingServer = pingServer;
			Engine = engine;
		}

		public void Start()
		{
			if (Started)
				return;
			PerformStart();
			Started = true;
		}

		public void Stop()
		{
			if (!Started)
				return;
			Started = false;
			PerformStop();
		}

		protected abstract void PerformStart();

		protected abstract void PerformStop();

		public abstract void NewSample(float sample, DateTime timeStamp);

		public AlertConditionConfig GetConfig()
		{
			return new AlertConditionConfig
			{
				ID = ConfigID,
				Name = Name ?? string.Empty,
				ConditionType = TypeID,
				ConfigData = SerializeAsJObject()
			};
		}
	}
}
