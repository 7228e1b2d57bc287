/*
 * Keeps client and server settings in two JSON files under one directory, caches them in memory,
 * and builds meta-UI layouts from resource files. The constructor and LoadFromDisk replace both
 * cached objects and strip placeholder configurations that have no ID.
 * EnsureDefaultSettingsCreated keeps the default configuration at index 0. In Free mode it also
 * swaps the cache for a cut-down copy and switches GetLastEffectiveMode, which makes
 * SaveServerSettings merge a few fields into the file instead of writing the caller's object.
 * MagHub client settings live in a third file with their own lock-guarded cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Settings.Server;
using Seldevel.Common;
using MagHubShared;
using System.Net.Http;

namespace Seldevel.Settings
{
    public class SettingStorage
    {
        /// <summary>
        /// Returns Unknown until EnsureDefaultSettingsCreated replaces it for Free mode. No shown
        /// code switches it back, so once it is Free every later SaveServerSettings call takes the
        /// restricted path.
        /// </summary>
        public Func<LicenseStatusMode> GetLastEffectiveMode = () =>
        {
            return LicenseStatusMode.Unknown;
        };

        private ClientSettings _clientSettings;

        private ServerSettings _serverSettings;

        public const string ENABLE_CONTROLLER_COMMAND = "pingplotter://cloudconnect/activate";
        public const string CLIENT_SETTINGS_FILE = "client_settings.json";
        public const string SERVER_SETTINGS_FILE = "server_settings.json";

        /// <summary>
        /// Raised for each newly built ServerConfiguration, before it is inserted or returned, so
        /// handlers see it first.
        /// </summary>
        public event Action<ServerConfiguration> ServerConfigurationCreated;
        private readonly string _settingsDirectory;
        /// <summary>
        /// Takes a resource name and a flag. Calls here pass true for the JSON trait files and
        /// false for the tooltip script and the HTML template.
        /// </summary>
        private readonly ReadResourceFileDelegate GetResourceFile;

        public SettingStorage(string settingsDirectory, ReadResourceFileDelegate readResourceFile)
        {
            _settingsDirectory = settingsDirectory;
            GetResourceFile = readResourceFile;
            // Loading here means both cached settings objects exist before any other member runs.
            LoadFromDisk();
        }

        public string SettingsFileClientPath
        {
            get
            {
                return Path.Combine(_settingsDirectory, CLIENT_SETTINGS_FILE);
            }
        }

        public string SettingsFileServerPath
        {
            get
            {
                return Path.Combine(_settingsDirectory, SERVER_SETTINGS_FILE);
            }
        }

        /// <summary>
        /// This enusures that there is at least one configuration created that matches the DefaultConfigID
        /// </summary>
        public void EnsureDefaultSettingsCreated(LicenseStatusMode effectiveMode)
        {
            // Creates the ID first, so the lookup below and any freshly built default share it.
            if (string.IsNullOrEmpty(_serverSettings.DefaultConfigID))
            {
                _serverSettings.DefaultConfigID = Guid.NewGuid().ToString();
            }
            var default_config = _serverSettings.Configurations.FirstOrDefault(c => c.ID == _serverSettings.DefaultConfigID);
            if (default_config != null)
            {
                // Moves the default to the front and saves only when it was not already there. For
                // example, [A, D, B] with default D becomes [D, A, B]. The Free-mode merge in
                // SaveServerSettings and the fallback in GetServerConfiguration both read index 0.
                if (_serverSettings.Configurations.IndexOf(default_config) != 0)
                {
                    _serverSettings.Configurations.Remove(default_config);
                    _serverSettings.Configurations.Insert(0, default_config);
                    SaveServerSettings(_serverSettings);
                }
            }
            else
            {
                // If GetLastEffectiveMode already returns Free from an earlier call, this save and
                // the one above take the restricted merge path.
                default_config = new ServerConfiguration() { Name = "Default", ID = _serverSettings.DefaultConfigID };
                ServerConfigurationCreated?.Invoke(default_config);
                _serverSettings.Configurations.Insert(0, default_config);
                SaveServerSettings(_serverSettings);
            }

            // Free mode replaces the cache with a new object that copies only the listed fields
            // plus one copy of the default configuration. Nothing is saved, so the file keeps the
            // full set.
            if (effectiveMode == LicenseStatusMode.Free)
            {
                GetLastEffectiveMode = () => LicenseStatusMode.Free;

                // filter out any configs except for the first one (default.)
                var senever = _serverSettings;
                _serverSettings = new ServerSettings()
                {
                    LastSquadGuid = senever.LastSquadGuid,
                    DefaultConfigID = senever.DefaultConfigID,
                    CloudServerSettings = senever.CloudServerSettings,
                    SentinelSquadGuid = senever.SentinelSquadGuid,
                    UpdateSettings = senever.UpdateSettings
                };

                // The copy carries only Shared, ID and Name, and it raises the creation event like
                // any new configuration.
                ServerConfiguration temp = new ServerConfiguration()
                {
                    Shared = default_config.Shared,
                    ID = default_config.ID,
                    Name = default_config.Name
                };

                ServerConfigurationCreated?.Invoke(temp);
                _serverSettings.Configurations.Add(temp);


            }
        }

        /// <summary>
        /// Create server configuration with a known id.  Does not save to storage.  This is the only way to create a ServerConfiguration
        /// that is passed to the client.
        /// </summary>
        public ServerConfiguration CreateServerConfiguration()
        {
            // Gets a fresh GUID but is neither added to the cached settings nor saved.
            var serverConfiguration = new ServerConfiguration()
            {
                Name = "Default",
                ID = Guid.NewGuid().ToString()
            };
            ServerConfigurationCreated?.Invoke(serverConfiguration);
            return serverConfiguration;
        }

        /// <summary>
        /// Retrieve the 'Default' ClientConfiguration.
        /// </summary>
        public ClientConfiguration GetDefaultClientConfiguration()
        {
            return _clientSettings.GetDefaultConfiguration();
        }

        /// <summary>
        /// Retrieve the ClientConfiguration with the given ID.
        /// </summary>
        public ClientConfiguration GetClientConfiguration(string configID)
        {
            return _clientSettings.GetConfiguration(configID);
        }

        #region meta-ui content

        /// <summary>
        /// The JSON tree must exist. The tooltip script is appended to its Javascripts only when
        /// non-empty.
        /// </summary>
        private MetaUI.TraitTree FetchReference(string reference)
        {
            var tooltips = GetResourceFile($"metaref:{reference}_tooltips.js", false);
            var result = MetaUI.ReferenceHelper.LoadTree(GetResourceFile($"metaref:{reference}.json", true));
            if (!string.IsNullOrEmpty(tooltips))
            {
                result.Javascripts.Add(tooltips);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// For support purposes only.
        /// </summary>
        public string GetPersistedSettingsDump()
        {
            // Any read failure, such as a missing file, gives null instead of a partial dump. The
            // two contents are joined by one space.
            try
            {
                var contents1 = File.ReadAllText(SettingsFileClientPath);
                var contents2 = File.ReadAllText(SettingsFileServerPath);

                return $"{contents1} {contents2}";
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reload configuration from disk.  This will discard all
        /// unsaved changes!
        /// </summary>
        public void Reload()
        {
            LoadFromDisk();
        }


        /// <summary>
        /// Save changes to client settings.
        /// </summary>
        public void SaveClientSettings(ClientSettings settings)
        {
            // The cache is replaced before writing, so a failed write still leaves the caller's
            // object cached.
            _clientSettings = settings;
            SaveSettings(SettingsFileClientPath, settings);
        }

        /// <summary>
        /// Save changes to server settings.
        /// </summary>
        public void SaveServerSettings(ServerSettings settings)
        {
            // In Free mode the file is read again, and LoadSettings falls back to defaults if it
            // is missing or unreadable. Shared of the first configuration and the three hidden
            // fields are copied only when both lists are non-empty, and that merged copy is
            // written. The cache is left unchanged and every other edit in settings is dropped.
            if (GetLastEffectiveMode() == LicenseStatusMode.Free)
            {
                // any changes made from Expired state are ignored.
                var persisted = LoadSettings<ServerSettings>(SettingsFileServerPath);
                if (persisted.Configurations.Count > 0)
                {
                    if (settings.Configurations.Count > 0)
                    {
                        persisted.Configurations[0].Shared = settings.Configurations[0].Shared;

                        // These are invisible to the user
                        persisted.CloudServerSettings = settings.CloudServerSettings;
                        persisted.SentinelSquadGuid = settings.SentinelSquadGuid;
                        persisted.UpdateSettings = settings.UpdateSettings;
                    }
                }
                SaveSettings(SettingsFileServerPath, persisted);
                return;
            }
            _serverSettings = settings;
            SaveSettings(SettingsFileServerPath, settings);
        }

        /// <summary>
        /// Retrieve the client settings. (Currently only holds client configurations)
        /// </summary>
        public ClientSettings GetClientSettings()
        {
            return _clientSettings;
        }

        /// <summary>
        /// Retrieve server configuration with the given ID.
        /// </summary>
        /// <param name="configID">If null or empty specified, the default will be used.</param>
        public ServerConfiguration GetServerConfiguration(string configID = null)
        {
            // Null means the default ID. An empty string is not null, so it looks for ID "", which
            // LoadFromDisk removes. That lookup fails and, since "" counts as empty, the first
            // configuration is returned. An unknown non-empty ID retries with null. The result is
            // null only when no configurations exist.
            var server = _serverSettings.Configurations.FirstOrDefault(c => c.ID == (configID ?? _serverSettings.DefaultConfigID));
            if (server == null)
            {
                if (string.IsNullOrEmpty(configID))
                {
                    server = _serverSettings.Configurations.FirstOrDefault();
                }
                else
                {
                    // fall back to default.
                    return GetServerConfiguration(null);
                }
            }
            return server;
        }

        /// <summary>
        /// Retrieve server settings. (Currently holds Configurations and CloudServerSettings)
        /// </summary>
        public ServerSettings GetServerSettings()
        {
            return _serverSettings;
        }

        /// <summary>
        /// Retrieve the layout for the client domain.
        /// </summary>
        public LayoutInfo GetClientLayout(LicenseStatusMode mode)
        {
            // The mode argument is not used. Javascripts are cleared, so tooltips never reach the
            // client layout, and Template stays unset.
            LayoutInfo result = new LayoutInfo();
            var reference = "clientthatcanbeanything";
            var metaRef = FetchReference(reference);
            metaRef.Javascripts.Clear();

            result.Traits = metaRef.Serialize();
            return result;
        }

        /// <summary>
        /// Retrieve the layout for the server domain.
        /// </summary>
        public LayoutInfo GetServerLayout(string metaUIType)
        {
            LayoutInfo result = new LayoutInfo();
            // References are merged into the tree before it is serialized.
            var metaTrait = MetaUI.ReferenceHelper.LoadTree(GetResourceFile($"metaref:{metaUIType}.json", true));
            MetaUI.ReferenceHelper.MergeReferences(metaTrait);
            result.Traits = metaTrait.Serialize();

            return result;
        }

        private string GetServerMetaSettings()
        {
            // Built from the cached server settings at the time of the call, so unsaved in-memory
            // changes are included.
            var meta = new MetaUI.MetaSettings();
            meta.Load(_serverSettings);
            return meta.Serialize(false);
        }

        public IMetaStuff GetServerMetaStuff(string metaUIType)
        {
            // A layout is built only when a type is given. Its traits go through a TraitTree and
            // back to JSON with Formatting.None, which gives compact text. Settings are filled in
            // every case.
            LayoutInfo layout = null;
            if (string.IsNullOrEmpty(metaUIType) == false)
            {
                layout = GetServerLayout(metaUIType);
                var tree = Newtonsoft.Json.JsonConvert.DeserializeObject<MetaUI.TraitTree>(layout.Traits);
                layout.Traits = Newtonsoft.Json.JsonConvert.SerializeObject(tree, Newtonsoft.Json.Formatting.None);
            }

            var metaStuff = new MetaStuff();
            if (layout != null)
            {
                metaStuff.Traits = layout.Traits;
                metaStuff.Template = layout.Template;
            }
            metaStuff.Settings = GetServerMetaSettings();
            return metaStuff;
        }

        private T LoadSettings<T>(string fileName)
            where T : SettingsBase
        {
            // A missing or unparseable file gives a new Initialize()d instance. Parse errors are
            // swallowed, so a corrupt file quietly yields defaults, and the next save overwrites
            // it.
            if (File.Exists(fileName))
            {
                try
                {
                    return SettingsBase.Deserialize<T>(File.ReadAllText(fileName));
                }
                catch
                {
                }
            }
            var result = Activator.CreateInstance<T>();
            result.Initialize();
            return result;
        }

        private void SaveSettings(string fileName, SettingsBase source)
        {
            // Rewrites the whole file with the serialized object.
            File.WriteAllText(fileName, source.Serialize());
        }

        /// <summary>
        /// Force reload from disk.   This will abandon any unsaved changes in memory
        /// and wipe out any cached results.
        /// </summary>
        public void LoadFromDisk()
        {
            // Placeholder entries without an ID are dropped, and blank names become "Default", for
            // server and client configurations alike.
            _clientSettings = LoadSettings<ClientSettings>(SettingsFileClientPath);
            _serverSettings = LoadSettings<ServerSettings>(SettingsFileServerPath);

            // Remove placeholders for new server configurations that have been added by the web interface.
            _serverSettings.Configurations = _serverSettings.Configurations.Where(c => string.IsNullOrEmpty(c.ID) == false).ToList();
            _serverSettings.Configurations.ForEach(c =>
            {
                c.Name = string.IsNullOrWhiteSpace(c.Name) ? "Default" : c.Name;
            });

            // Remove placeholders for new client configurations that have been added by the web interface.
            _clientSettings.Configurations = _clientSettings.Configurations.Where(c => string.IsNullOrEmpty(c.ID) == false).ToList();
            _clientSettings.Configurations.ForEach((c) =>
            {
                c.Name = string.IsNullOrWhiteSpace(c.Name) ? "Default" : c.Name;
            });
        }


        /// <summary>
        /// Retrieve the array of Server Configurations.
        /// </summary>
        public IBaseConfiguration[] GetServerConfigurations()
        {
            // Returns a new array holding the same configuration objects, so edits to elements
            // change the cache.
            return _serverSettings.Configurations.ToArray();
        }

        /// <summary>
        /// Retrieve the meta-ui layout for the Alert configuration dialog.
        /// </summary>
        public string GetAlertSettings()
        {
            return string.Empty;
        }

        /// <summary>
        /// Retrieve traits and template for arbitrary meta-ui resource.
        /// </summary>
        public IMetaStuff GetMetaStuff(string resource)
        {
            // Reads both resources on every call with no caching. Traits must exist and Template
            // may be missing.
            return new MetaStuff()
            {
                Traits = GetResourceFile($"metaref:{resource}.json", true),
                Template = GetResourceFile($"metaref:{resource}.html", false)
            };
        }

        #region cached maghub settings

        /// <summary>
        /// We only cache the last loaded version of this.  It gets loaded once, cached on an exception and persisted to disk.
        /// </summary>
        private MagHubClientSettings _cachedMagHubSettings = null;

        private string MagHubSettingsFilePath
        {
            get
            {
                return Path.Combine(_settingsDirectory, MagHubClientSettings.MAGHUB_SETTINGS_FILE);
            }
        }

        /// <summary>
        /// Guards both file access and cache assignment for the MagHub settings.
        /// </summary>
        private object _magHubSettingsSyncRoot = new object();

        public MagHubClientSettings GetMagHubClientSettings()
        {
            lock (_magHubSettingsSyncRoot)
            {
                // Loaded at most once. A read or parse failure, or a file holding JSON null,
                // leaves a new default instance cached, and the file is not read again until a
                // save replaces the cache.
                if (_cachedMagHubSettings == null)
                {
                    try
                    {
                        if (File.Exists(MagHubSettingsFilePath))
                        {

                            _cachedMagHubSettings = JsonConvert.DeserializeObject<MagHubClientSettings>(File.ReadAllText(MagHubSettingsFilePath));
                        }
                    }
                    catch
                    {

                    }
                    _cachedMagHubSettings = _cachedMagHubSettings ?? new MagHubClientSettings();
                }
                return _cachedMagHubSettings;
            }
        }

        public MagHubClientSettings SaveMagHubClientSettings(MagHubClientSettings settings)
        {
            lock (_magHubSettingsSyncRoot)
            {
                // Writes indented JSON first, so the cache changes only after the write succeeds.
                var magHubSettings = JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(MagHubSettingsFilePath, magHubSettings);
                _cachedMagHubSettings = settings;
            }

            return _cachedMagHubSettings;
        }
        #endregion

        public string ClearMaghubClientSettings()
        {
            try
            {
                // This alias edits the cached object in place. Only the two URLs and two flags are
                // cleared, and the deleted URLs and agent fields stay. In Free mode the change
                // reaches disk only when both the file and the cache hold at least one
                // configuration. Any exception returns the failure message while the in-memory
                // edits remain.
                var serverSettings = _serverSettings;
                serverSettings.CloudServerSettings.MagnetoConfigProtocolUrl = string.Empty;
                serverSettings.CloudServerSettings.SentinelConfigProtocolUrl = string.Empty;
                serverSettings.CloudServerSettings.IsMagnetoClient = false;
                serverSettings.CloudServerSettings.IsSentinelClient = false;
                SaveServerSettings(serverSettings);

                return Resources.RESX_CompanionProductLinkNoLongerExists;

            }
            catch (Exception)
            {
                return Resources.RESX_FailedToUnlinkConfig;
            }
        }

        public bool UseMagHubConfigUrl(string configUrl)
        {
            // A malformed link throws, while an existing link of either kind returns false with
            // nothing changed.
            if (!MagHubConfigUrl.TryParse(configUrl, out var hubUrl))
            {
                throw new ArgumentException(string.Format(Resources.RESX_InvalidConfigurationLink, configUrl));
            }
            if (!CanUseMaghubUrl())
            {
                return false;
            }

            var serverSettings = GetServerSettings();
            var cloudSettings = serverSettings.CloudServerSettings;

            // The parsed mode picks which flag and URL are set on the cached object before saving.
            // Any other mode throws before saving, with no fields changed.
            if (hubUrl.Mode == MagHubConfigMode.Magneto)
            {
                cloudSettings.IsMagnetoClient = true;
                cloudSettings.MagnetoConfigProtocolUrl = configUrl;
            }
            else if (hubUrl.Mode == MagHubConfigMode.Sentinel)
            {
                cloudSettings.IsSentinelClient = true;
                cloudSettings.SentinelConfigProtocolUrl = configUrl;
            }
            else
            {
                throw new CloudConnectConfigException(string.Format(Resources.RESX_InvalidMaghubMode, hubUrl.Mode));
            }

            SaveServerSettings(serverSettings);
            return true;
        }

        public bool CanUseMaghubUrl()
        {
            // True only when neither link flag is set, so a second link is refused until
            // ClearMaghubClientSettings runs.
            var settings = GetServerSettings().CloudServerSettings;
            return !settings.IsMagnetoClient && !settings.IsSentinelClient;
        }

        /// <summary>
        /// Where should mass update save files.
        /// </summary>
        public string GetDownloadFolder()
        {
            var settings = GetServerSettings().UpdateSettings;
            // Null or empty falls back to the system temp path.
            if (string.IsNullOrEmpty(settings.DownloadFolder))
            {
                return Path.GetTempPath();
            }
            return settings.DownloadFolder;
        }

        public string[] GetCustomColumnNames()
        {
            // Comma-separated names are trimmed and empty entries dropped, so " a, ,b," gives
            // ["a", "b"].
            var names = GetServerSettings().CustomColumnNames;
            return names.Split(',')
                        .Select(s => s.Trim())
                        .Where(s => s.Length > 0)
                        .ToArray();
        }

    }
}
