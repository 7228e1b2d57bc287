using System;
using CoreLib;
using MetaUI;
using Mustache;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Base of the alert actions. The [Setting] properties of a subclass are its stored
	/// configuration (ConfigData); Init binds the action to its alert, collector and host.
	/// </summary>
	public abstract class AlertAction : SettingsBase
	{
		protected AlertAction()
		{
			StateTrigger = ConditionStateTrigger.WhenAlertConditionsStart;
		}

		public abstract string TypeID { get; }

		public abstract string TypeName { get; }

		/// <summary>
		/// Client-side actions are passed to the client instead of being run by the server.
		/// </summary>
		public virtual bool ClientSide => false;

		public string ActionType => TypeID;

		[MetaSettingIgnore]
		public int ConfigID { get; set; }

		[MetaSettingIgnore]
		public string Name { get; set; } = string.Empty;

		[MetaSettingIgnore]
		public ConditionStateTrigger StateTrigger { get; set; }

		[MetaSettingIgnore]
		public string LastPerformResultDescription { get; set; }

		[MetaSettingIgnore]
		public Alert Alert { get; set; }

		[MetaSettingIgnore]
		public AlertSystem AlertSystem { get; private set; }

		[MetaSettingIgnore]
		public PingServer PingServer { get; private set; }

		[MetaSettingIgnore]
		public ILicenseService LicenseService { get; private set; }

		[MetaSettingIgnore]
		public Collector Collector { get; protected set; }

		[MetaSettingIgnore]
		public Host Host { get; protected set; }

		[MetaSettingIgnore]
		public bool Started { get; private set; }

		public event Action<Exception> ContextException;

		public void Init(PingServer pingServer, ILicenseService licenseService, AlertSystem alertSystem, Alert alert, AlertActionConfig config, Collector collector, Host host)
		{
			PingServer = pingServer;
			LicenseService = licenseService;
			AlertSystem = alertSystem;
			Alert = alert;
			Collector = collector;
			Host = host;
			ConfigID = config.ID;
			Name = config.Name ?? string.Empty;
			// A stored config without a trigger keeps the one the subclass chose.
			if (config.StateTrigger != null)
				StateTrigger = config.StateTrigger;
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

		public abstract void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs);

		/// <summary>
		/// Runs on the server in place of a client-side action; the client does the work.
		/// </summary>
		public virtual void StubPerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
		{
		}

		/// <summary>
		/// Null means the test passed; otherwise the text says what went wrong.
		/// </summary>
		public abstract string PerformTestAlert();

		public string TestAlert(Alert alert, Collector collector, IHost host)
		{
			Alert = alert;
			Collector = collector;
			Host = host as Host;
			return PerformTestAlert();
		}

		public void TriggerContextException(Exception ex)
		{
			ContextException?.Invoke(ex);
		}

		public AlertActionConfig GetConfig()
		{
			return new AlertActionConfig
			{
				ID = ConfigID,
				Name = Name ?? string.Empty,
				ActionType = TypeID,
				StateTrigger = StateTrigger,
				ConfigData = SerializeAsJObject()
			};
		}

		public AlertTemplateDataSource CreateDefaultTemplateDataSource()
		{
			return new AlertTemplateDataSource
			{
				Host = Host,
				Collector = Collector,
				AlertName = Alert?.Name,
				AlertAction = this
			};
		}

		/// <summary>
		/// Renders a mustache template against the data source (the default one when null). With
		/// allowParsingFailure a template that does not compile or render comes back unchanged.
		/// </summary>
		public string RenderTemplate(string template, AlertTemplateDataSource source = null, FormatCompiler compiler = null, bool allowParsingFailure = false)
		{
			try
			{
				return (compiler ?? MenuItemStream.reasonEnabled ?? new FormatCompiler()).Compile(template).Render(source ?? CreateDefaultTemplateDataSource());
			}
			catch (Exception) when (allowParsingFailure)
			{
				return template;
			}
		}

		/// <summary>
		/// Renders a file path template; a log file path keeps no line breaks from the values.
		/// </summary>
		public string RenderTemplateFilePath(string pathTemplate, AlertTemplateDataSource source, FilePathType pathType = FilePathType.Other)
		{
			string path = RenderTemplate(pathTemplate, source);
			return pathType == FilePathType.LogFile ? path.Replace("\r", "").Replace("\n", "") : path;
		}
	}

	public enum FilePathType
	{
		Other,
		LogFile
	}
}
