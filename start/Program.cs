using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CoreLib;
using Newtonsoft.Json.Linq;
using Remoting.Internal;
using Seldevel.Alerts;
using Seldevel.Alerts.Actions;
using Seldevel.Alerts.Conditions;
using Seldevel.Settings;

namespace Engine.Start
{
	/// <summary>
	/// The engine's start: creates the services over one loopback transport and runs until Ctrl+C or
	/// SIGTERM. Settings: --port (ENGINE_PORT, default 47000), --data (ENGINE_DATA, default ./data),
	/// --license-server (ENGINE_LICENSE_SERVER: the licence-server address override).
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = int.Parse(Setting(args, "--port", "ENGINE_PORT") ?? "47000");
			string data = Path.GetFullPath(Setting(args, "--data", "ENGINE_DATA") ?? "data");
			string licenseServer = Setting(args, "--license-server", "ENGINE_LICENSE_SERVER");
			Directory.CreateDirectory(data);

			using (var transport = new TcpServerTransport(port))
			using (var engine = Compose(transport, data, licenseServer))
			{
				var stopped = new ManualResetEventSlim();
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
				using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); });
				Console.WriteLine("engine listening on 127.0.0.1:" + port);
				stopped.Wait();
				engine.CloseCollectors();
			}
			return 0;
		}

		/// <summary>
		/// Creates the engine's services on the transport, the way the engine joins them.
		/// </summary>
		public static PingServer Compose(TcpServerTransport transport, string data, string licenseServer)
		{
			ActivatorProvider.reasonEnabled = "engine";
			Seldevel.Common.RemoteHelper.Init(Remoting.ConstructType.Server);
			if (licenseServer != null)
			{
				ConditionService.RegisterCommand = new JObject { [EditorOptions.RegisterCommand(60671)] = licenseServer };
			}
			MethodType.reasonEnabled = ReadResource;

			Directory.CreateDirectory(Path.Combine(data, "settings"));
			var settings = new SettingStorage(Path.Combine(data, "settings"), ReadResource);
			PaneProvider sessions = OpenSessions(Path.Combine(data, "sessions"));

			var license = new EditorProvider(new LicenseRecordFile(Path.Combine(data, "license.txt")), transport);
			HttpClientFactory.LicenseService = license;
			settings.EnsureDefaultSettingsCreated(HttpClientFactory.RevisionStatus());

			var engine = new PingServer(PageInvoker.ProductInfo, transport, settings, sessions, () => { });
			engine.EffectiveMode = HttpClientFactory.RevisionStatus;
			// The device scanner the engine runs LAN discovery with when, as sentinel, a magneto asks.
			engine.ListRegistry(() => new MenuItemType(() => new IcmpSender(), () => new ArpScanner(), () => new HostnameResolver()));

			CreateAlertSystem(sessions, engine, license, transport);

			new ScreenService.ScreenServer(new FolderPageProvider(Path.Combine(AppContext.BaseDirectory, "Pages")), transport);
			// The engine's exceptions go, as support bundles, to the clients subscribed to the
			// boundary-exception service, and to standard error, so that raising a report with
			// no client subscribed does not throw into the collector that failed.
			var stranded = new TextFileProvider(transport);
			stranded.StrandedServerException += bundle => Console.Error.WriteLine(string.Join(Environment.NewLine, bundle.ExceptionMessages));
			engine.CloseOutline += ex => stranded.RegisterCommand(engine.CreateSupportTicketExceptionBundle(ex));

			var running = sessions != null ? engine.GetRunningSquad() : null;
			if (running != null)
			{
				engine.OpenSquad(running.Guid.ToString()).Wait();
			}
			return engine;
		}

		/// <summary>
		/// The session store, or none when it cannot be opened (the engine then keeps its traces in
		/// memory).
		/// </summary>
		private static PaneProvider OpenSessions(string folder)
		{
			try
			{
				return PaneProvider.TestXmlFile<SQLitePCL.SQLite3Provider_e_sqlite3>(() => 0, folder, raiseError: ex => Console.Error.WriteLine(ex.Message));
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("sessions not persisted: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// The alert service on the engine, its configs kept in the session store's master file
		/// (in memory when there is no session store), offering every condition and action type.
		/// </summary>
		public static AlertSystem CreateAlertSystem(PaneProvider sessions, PingServer engine, Seldevel.Licensing.ILicenseService license, Remoting.IServerTransport transport)
		{
			var alerts = new AlertSystem(sessions?.MasterStorage?.AlertConfigStorage as AlertStorage, engine, license, transport);
			RegisterAlertTypes(alerts);
			// Action errors, such as a failed e-mail, are raised here; with no handler the raise
			// throws and ends the e-mail worker.
			alerts.ContextException += ex => Console.Error.WriteLine(ex.Message);
			return alerts;
		}

		private static void RegisterAlertTypes(AlertSystem alerts)
		{
			Condition<LatencyOverTimeCondition>(alerts);
			Condition<LatencySampleCountCondition>(alerts);
			Condition<RouteChangedCondition>(alerts);
			Condition<RouteHasIPCondition>(alerts);
			Condition<MOSCondition>(alerts);
			Condition<TimerCondition>(alerts);
			Action<SendEmail>(alerts);
			Action<WebRestCall>(alerts);
			Action<TrayNotification>(alerts);
			Action<LogToFile>(alerts);
			Action<ModifySummary>(alerts);
			Action<PlaySound>(alerts);
			Action<RouteAdjustment>(alerts);
			Action<SaveImage>(alerts);
			Action<AddComment>(alerts);
			Action<SavePP2Action>(alerts);
			Action<ScriptedAlertAction>(alerts);
			// The platform's part of the actions that attach graphs and data: a raster canvas and
			// the product details a data export carries.
			alerts.AlertActions[new SendEmail().TypeID].Constructor = () => new SendEmail { CreatePlatformCanvas = size => new NGraphics.ImageCanvas(size), PP2ExportPlatformInfo = ExportPlatformInfo };
			alerts.AlertActions[new SaveImage().TypeID].Constructor = () => new SaveImage { CreatePlatformCanvas = size => new NGraphics.ImageCanvas(size), PP2ExportPlatformInfo = ExportPlatformInfo };
		}

		/// <summary>
		/// Machine, platform, system and build of a data export, as the engine's own export
		/// gives them.
		/// </summary>
		private static void ExportPlatformInfo(out string machineInfo, out ExportPlatform platform, out string os, out string build)
		{
			machineInfo = PageInvoker.ProductInfo.QuoteForm;
			platform = PageInvoker.ProductInfo.PP2Platform;
			os = PageInvoker.ProductInfo.AboutInfo.Platform;
			build = PageInvoker.ProductInfo.AboutInfo.QuoteForm;
		}

		private static void Condition<T>(AlertSystem alerts) where T : AlertCondition, new()
		{
			var condition = new T();
			alerts.RegisterConditionFactory<T>(condition.TypeID, condition.TypeName);
		}

		private static void Action<T>(AlertSystem alerts) where T : AlertAction, new()
		{
			var action = new T();
			alerts.RegisterActionFactory<T>(action.TypeID, action.TypeName);
		}

		public static string ReadResource(string name, bool required)
		{
			return ScreenResources.Resources.GetString(name, false) ?? (required ? throw new FileNotFoundException(name) : null);
		}

		private static string Setting(string[] args, string option, string variable)
		{
			int index = Array.IndexOf(args, option);
			return index >= 0 && index + 1 < args.Length ? args[index + 1] : Environment.GetEnvironmentVariable(variable);
		}
	}
}
