using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Engine.Start;
using MetaUI;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Seldevel.ViewModel;
using Xunit;

namespace Engine.Tests
{
	public class SettingsTests : IDisposable
	{
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		SettingStorage Storage()
		{
			return new SettingStorage(dir, null);
		}

		[Fact]
		public void TimeSpanDefaultsComeFromTheAttributes()
		{
			var engine = new CollectorSettings();
			Assert.Equal(TimeSpan.FromSeconds(2.5), engine.TraceInterval);
			Assert.Equal(TimeSpan.FromMinutes(5), engine.AggregationBucketSize);
			Assert.Equal(TimeSpan.FromSeconds(3), engine.Timeout);
			Assert.Equal(TimeSpan.FromMinutes(10), DisplaySettings.GetDefaults().GraphPeriod);
		}

		[Fact]
		public void SettingsSaveAndLoadBack()
		{
			var storage = Storage();
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Professional);
			var server = storage.GetServerSettings();
			var config = server.Configurations[0];
			config.Engine.TraceInterval = TimeSpan.FromSeconds(1);
			config.Engine.MaxHops = 20;
			config.Shared.LatencyLevelWarn = 150;
			server.EmailSettings.SmtpServer = "127.0.0.1";
			storage.SaveServerSettings(server);
			var client = storage.GetClientSettings();
			client.General.ShowHelperTips = false;
			client.Configurations[0].DisplaySettings.GraphPeriod = TimeSpan.FromMinutes(30);
			storage.SaveClientSettings(client);

			var loaded = Storage();
			var loadedConfig = loaded.GetServerConfiguration();
			Assert.Equal(config.ID, loadedConfig.ID);
			Assert.Equal(TimeSpan.FromSeconds(1), loadedConfig.Engine.TraceInterval);
			Assert.Equal(20, loadedConfig.Engine.MaxHops);
			Assert.Equal(150, loadedConfig.Shared.LatencyLevelWarn);
			Assert.Equal(200, loadedConfig.Shared.LatencyLevelCritical);
			Assert.Equal("127.0.0.1", loaded.GetServerSettings().EmailSettings.SmtpServer);
			Assert.False(loaded.GetClientSettings().General.ShowHelperTips);
			Assert.Equal(TimeSpan.FromMinutes(30), loaded.GetClientSettings().Configurations[0].DisplaySettings.GraphPeriod);
		}

		[Fact]
		public void CopyTakesTheTraceIntervalOnlyOnTheFirstCopy()
		{
			var source = new CollectorSettings { TraceInterval = TimeSpan.FromSeconds(1), MaxHops = 12, PacketGenSettingsJSON = new Newtonsoft.Json.Linq.JObject() };
			var target = new CollectorSettings();
			target.CopyFrom(source);
			Assert.Equal(TimeSpan.FromSeconds(1), target.TraceInterval);
			Assert.Equal(12, target.MaxHops);

			source.TraceInterval = TimeSpan.FromSeconds(9);
			source.MaxHops = 14;
			target.CopyFrom(source);
			Assert.Equal(TimeSpan.FromSeconds(1), target.TraceInterval);
			Assert.Equal(14, target.MaxHops);
		}

		[Fact]
		public void ConfigurationIsCreatedClonedAndMovedThroughTheSettingsTree()
		{
			var storage = Storage();
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Professional);
			var created = storage.CreateServerConfiguration();
			created.Name = "Second";
			var server = storage.GetServerSettings();
			server.Configurations.Add(created);
			storage.SaveServerSettings(server);
			var defaultID = server.DefaultConfigID;

			// What the settings page does: the server's tree, a clone of the second entry moved to
			// the top, saved back as the engine's SaveMetaSettings does.
			var meta = MetaSettings.Deserialize(storage.GetServerMetaStuff(null).Settings);
			meta.Init();
			var list = meta[Setting.Configurations];
			var source = list.Children[1];
			var clone = source.Copy(new MetaSetting(), false);
			var cloneID = Guid.NewGuid().ToString();
			clone[Setting.ConfigurationId].SetValue(cloneID);
			clone[Setting.ConfigurationName].SetValue(source[Setting.ConfigurationName].ValueStr + " Copy");
			list.AddChild(clone);
			list.Children.Remove(clone);
			list.Children.Insert(0, clone);
			var saved = new ServerSettings();
			meta.Save(saved);
			storage.SaveServerSettings(saved);

			var loaded = Storage();
			var configs = loaded.GetServerConfigurations().Cast<ServerConfiguration>().ToList();
			Assert.Equal(new[] { cloneID, defaultID, created.ID }, configs.Select(c => c.ID));
			Assert.Equal(new[] { "Second Copy", "Default", "Second" }, configs.Select(c => c.Name));
			Assert.NotSame(configs[0].Engine, configs[2].Engine);

			// The default configuration goes back to the front.
			loaded.EnsureDefaultSettingsCreated(LicenseStatusMode.Professional);
			Assert.Equal(defaultID, loaded.GetServerSettings().Configurations[0].ID);
			Assert.Equal(defaultID, Storage().GetServerSettings().Configurations[0].ID);
		}

		[Fact]
		public void FreeModeKeepsOnlyTheDefaultConfiguration()
		{
			var storage = Storage();
			storage.EnsureDefaultSettingsCreated(LicenseStatusMode.Professional);
			var server = storage.GetServerSettings();
			var extra = storage.CreateServerConfiguration();
			extra.Name = "Extra";
			server.Configurations.Add(extra);
			storage.SaveServerSettings(server);

			var free = Storage();
			free.EnsureDefaultSettingsCreated(LicenseStatusMode.Free);
			var freeSettings = free.GetServerSettings();
			Assert.Equal(new[] { server.DefaultConfigID }, freeSettings.Configurations.Select(c => c.ID));

			// Saves in Free mode keep the stored configurations and take only the default's
			// shared settings.
			freeSettings.Configurations[0].Shared.LatencyLevelWarn = 120;
			freeSettings.Configurations[0].Name = "Renamed";
			freeSettings.Configurations.Add(free.CreateServerConfiguration());
			free.SaveServerSettings(freeSettings);

			var stored = Storage().GetServerSettings().Configurations;
			Assert.Equal(new[] { server.DefaultConfigID, extra.ID }, stored.Select(c => c.ID));
			Assert.Equal("Default", stored[0].Name);
			Assert.Equal(120, stored[0].Shared.LatencyLevelWarn);
		}

		[Fact]
		public void SmtpPasswordIsStoredEncryptedAndReadBack()
		{
			var storage = Storage();
			var server = storage.GetServerSettings();
			server.EmailSettings.SmtpServerPassword = "p@ss wörd";
			storage.SaveServerSettings(server);

			var text = File.ReadAllText(storage.SettingsFileServerPath);
			Assert.DoesNotContain("p@ss", text);
			Assert.Contains("enc::::", text);
			Assert.Equal("p@ss wörd", server.EmailSettings.SmtpServerPassword);
			Assert.Equal("p@ss wörd", Storage().GetServerSettings().EmailSettings.SmtpServerPassword);
		}

		[Fact]
		public void ServerSettingChangedThroughTheSettingsModelIsTheEnginesAfterItsRestart()
		{
			string data = Path.Combine(dir, "engine");
			using (var engine = new EngineProcess(data))
			{
				var model = new SettingsViewModel(() => engine.Connection.License, engine.Server, new SettingStorage(dir, Program.ReadResource));
				model.Load();
				model.CurrentConfigMeta = model.Settings[Setting.ServerConfigurations].Children[0];
				string packetType = Seldevel.PacketGenerator.PacketGeneratorFactory.RegisteredPacketGenerators[0].ID, changed = null;
				model.PingTypeChanged += name => changed = name;
				model.SetPingType(packetType);
				Assert.Equal(packetType, changed);
				model.CurrentConfigMeta[Setting.SharedSettings]["LatencyLevelWarn"].SetValue(123);
				model.Save();
			}
			// A Free engine writes the change to its settings file and serves it from its next start.
			using (var engine = new EngineProcess(data))
			{
				var settings = new ServerSettings();
				engine.Server.GetNewServerConfig().Save(settings);
				Assert.Equal(123, settings.Configurations[0].Shared.LatencyLevelWarn);
			}
		}

		public class TimingSettings : SerializableSettings
		{
			public TimingSettings() : base("Timing")
			{
			}

			[SerializableSetting("00:00:30")]
			public TimeSpan Wait { get; set; }
		}

		[Fact]
		public void SettingsFileKeepsTimeSpans()
		{
			var timing = new TimingSettings();
			Assert.Equal(TimeSpan.FromSeconds(30), timing.Wait);
			timing.Wait = TimeSpan.FromMinutes(90);
			new SettingsFile(dir, "timing.json", timing).Save();

			var loaded = new TimingSettings();
			new SettingsFile(dir, "timing.json", loaded).Load();
			Assert.Equal(TimeSpan.FromMinutes(90), loaded.Wait);
		}
	}
}
