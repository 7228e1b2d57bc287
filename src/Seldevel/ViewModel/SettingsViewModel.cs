/*
 * Builds one combined settings tree from the locally stored client settings and the settings the
 * ping server returns, lets the UI reorder, add, clone and remove configurations in both the
 * client and server branches, and writes the result back. Load is the only place that assigns
 * _clientSettings and the only method here that fills the layout and settings from storage and the
 * server; MergeSettings assigns Settings. Later edits work on Settings. Save then copies the
 * client branch into _clientSettings and re-adds the configurations held back earlier, and it
 * sends the ServerLayout branch to the server when that branch exists. Ping type changes merge
 * extra layout and settings into CurrentConfigMeta and raise PingTypeChanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using Seldevel.Settings;
using MetaUI;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace Seldevel.ViewModel
{
    public class SettingsViewModel
    {
        /// <summary>
        /// Key passed to GetSettingMetaUI in Load to fetch the server's layout and settings.
        /// </summary>
        private const string SettingsMetaKey = "Settings";

        /// <summary>
        /// The configuration that the ping type methods read and write; SetInitialPingType and
        /// SetPingType index it without a null check, so it must be set before they are called.
        /// </summary>
        private  MetaSetting _currentConfigMeta;    
        public event Action<string> PingTypeChanged;
        /// <summary>
        /// Template text of the packet type most recently loaded by SetPingType.
        /// </summary>
        public string PingTypeTemplate;

        /// <summary>
        /// Raised only by ReloadPage.
        /// </summary>
        public event Action OnReloadPageNeeded;

        /// <summary>
        /// Assigned in Load from storage, rebuilt by PrepareClientConfigurations and written back
        /// in Save.
        /// </summary>
        private ClientSettings _clientSettings;
        public TraitTree            TraitTree;
        private MetaSettings        _metaSettings;
        private SettingStorage      _storage;
        private IPingServer         _pingServer;
        /// <summary>
        /// Client configurations that match no server configuration offered to this license; they
        /// are left out of the edited list, and Save appends them again before storing.
        /// </summary>
        private readonly List<ClientConfiguration> _hiddenClientConfigs = new List<ClientConfiguration>();
        /// <summary>
        /// Invoked each time a license is needed, so the license in effect at call time is used,
        /// not the one present at construction.
        /// </summary>
        private Func<ILicense>      _currentLicenseGetter;

        public SettingsViewModel(
            Func<ILicense>              currentLicenseGetter,
            IPingServer                 pingServer,
            SettingStorage              storage
        )
        {
            _storage = storage;
            _pingServer = pingServer;
            _currentLicenseGetter = currentLicenseGetter;
        }

        public MetaSetting CurrentConfigMeta
        {
            get => _currentConfigMeta;
            set
            {
                _currentConfigMeta = value;
            }
        }

        public MetaSettings Settings
        {
            get => _metaSettings;
            // The setter also pushes the settings into TraitTree when it exists; Load assigns
            // TraitTree before MergeSettings sets this, so the tree receives the merged settings.
            set
            {
                _metaSettings = value;
                if (TraitTree != null)
                    TraitTree.Settings = Settings;
            }
        }

      //these do NOT replace root Trait, which is unknown at code-time
        public void MergeLayouts(TraitTree incomingTree) {
            // Nothing to merge when the incoming tree has no root children.
            if (incomingTree?.Root?.Children == null)
                return;

            // When the current tree has no root children, the incoming children are not added at
            // all.
            if (TraitTree?.Root?.Children != null) {
                // A current child equal on Name, SettingPath, Type and DisplayName is removed and
                // the incoming child is appended, so a replaced child moves to the end. Example:
                // children A, B and incoming B2 equal to B give A, B2; incoming C gives A, B, C.
                foreach (var child in incomingTree.Root.Children) {
                    // Extra test here to not add the same pack twice
                    Trait existing = null;
                    foreach (var orgChild in TraitTree.Root.Children) {
                        if (orgChild.Name == child.Name && orgChild.SettingPath == child.SettingPath && orgChild.Type == child.Type && orgChild.DisplayName == child.DisplayName) {
                            existing = orgChild;
                            break;
                        }
                    }
                    if (existing != null)
                        TraitTree.Root.Children.Remove(existing);

                    TraitTree.Root.AddChild(child);
                }
            }
        }

        public void PrepareClientConfigurations(MetaSettings serverSettings)
        {
            var configs = serverSettings.GetSetting(Setting.Configurations);
            var configurationsToLoad = new List<MetaSetting>();
            // Pro mode, or fewer than two server configurations, loads them all; otherwise only
            // the first is offered. Example: three server configurations without pro mode offer
            // only the first, and client configurations matching the other two end up hidden.
            if (_currentLicenseGetter().IsProMode() || configs.Children.Count < 2) {
                configurationsToLoad.AddRange(configs.Children);
            } else {
                configurationsToLoad.Add(configs.Children[0]);
                //hide configs in community version
            }
            // Copied first because Configurations is cleared below and rebuilt from this copy.
            var orgClientConfigs = new List<ClientConfiguration>();
            orgClientConfigs.AddRange(_clientSettings.Configurations);
            _clientSettings.Configurations.Clear();
            // Each client configuration is kept only if its ID matches a server configuration
            // still in the list; the matched entry is removed, so it is not created again below
            // and a second client configuration with the same ID goes to the hidden list.
            foreach (var clientConfig in orgClientConfigs) {
                var matched = false;
                foreach (var config in configurationsToLoad) {
                    var configIdSetting = config.GetSetting(Setting.ConfigurationId);
                    if (configIdSetting != null && configIdSetting.GetValue<string>() == clientConfig.ID) {
                        _clientSettings.Configurations.Add(clientConfig);
                        configurationsToLoad.Remove(config);
                        matched = true;
                        break;
                    }
                }

                if (matched == false) {
                    _hiddenClientConfigs.Add(clientConfig);
                }
            }

            // Server configurations left unmatched become new client configurations built from
            // their shared settings, ID and name.
            foreach (var config in configurationsToLoad) {
                var configIdSetting = config.GetSetting(Setting.ConfigurationId);
                var sharedConfig = new SharedConfiguration();
                config.GetSetting(Setting.SharedSettings).Save(sharedConfig);
                var clientConfig                = new ClientConfiguration(sharedConfig);
                       clientConfig.ID          = configIdSetting.GetValue<string>();
                       clientConfig.Name        = config.GetSetting(Setting.ConfigurationName).GetValue<string>();

                // A blank or whitespace name is replaced so the configuration always has a display
                // name.
                if (string.IsNullOrWhiteSpace(clientConfig.Name)) {
                    clientConfig.Name = "Unnamed";
                }

                       clientConfig.DisplaySettings = new DisplaySettings(clientConfig);
                _clientSettings.Configurations.Add(clientConfig);
            }
        }

        /// <summary>
        /// Puts the client branch first and the server branch second under a new root; with a null
        /// server only the client branch is present.
        /// </summary>
        public void MergeSettings(MetaSettings serverSettings)
        {
            var clientSettings = new MetaSettings();
            clientSettings.Load(_clientSettings);

            var newSettings = new MetaSettings();
            newSettings.Root.AddChild(clientSettings.Root);

            if (serverSettings != null) {
                newSettings.Root.AddChild(serverSettings.Root);
            }

            Settings = newSettings;
        }

        /// <summary>
        /// IndexOf gives 0 for the first entry and -1 for a missing one, and both give false.
        /// </summary>
        public bool CanMoveConfigUp(MetaSetting clientSettings)
        {
            return Settings[Setting.Configurations].Children.IndexOf(clientSettings) > 0;
        }

        /// <summary>
        /// Example: with three configurations, index 1 gives 1 &lt; 2, true; index 2 gives 2 &lt;
        /// 2, false.
        /// </summary>
        public bool CanMoveConfigDown(MetaSetting clientSettings)
        {
            return Settings[Setting.Configurations].Children.IndexOf(clientSettings)
                    < Settings[Setting.Configurations].Children.Count - 1;
        }

        public bool CanRemoveConfig(MetaSetting ClientSetting)
        {
            // Only the count matters: true while more than one configuration exists, so the last
            // one cannot be removed.
            return Settings.GetSetting(Setting.Configurations).Children.Count > 1;
        }

        /// <summary>
        /// Client and server lists are shifted separately by the same ID. Example: index 2 is
        /// removed and reinserted at 1; index 0 leaves the list unchanged.
        /// </summary>
        public void MoveConfigUp(string configId)
        {
            var clientConfig = SearchConfigForID(Setting.Configurations, configId);
            if (clientConfig != null) {
                var parent = clientConfig.Parent;
                var index = parent.Children.IndexOf(clientConfig);
                if (index > 0) {
                    parent.Children.Remove(clientConfig);
                    parent.Children.Insert(index - 1, clientConfig);

                }
            }

            var serverConfig = SearchConfigForID(Setting.ServerConfigurations, configId);
            if (serverConfig != null) {
                var parent = serverConfig.Parent;
                var index = parent.Children.IndexOf(serverConfig);
                if (index > 0) {

                    parent.Children.Remove(serverConfig);
                    parent.Children.Insert(index - 1, serverConfig);
                }
            }
        }

        /// <summary>
        /// Example: with three entries, index 1 is removed and reinserted at 2; the last entry, or
        /// a missing one at -1, is left in place.
        /// </summary>
        public void MoveConfigDown(string configId)
        {
            var clientConfig = SearchConfigForID(Setting.Configurations, configId);
            if (clientConfig != null) {
                var parent = clientConfig.Parent;
                var index = parent.Children.IndexOf(clientConfig);
                if (index >= 0 && index < parent.Children.Count - 1) {


                    parent.Children.Remove(clientConfig);
                    parent.Children.Insert(index + 1, clientConfig);
                }
            }

            var serverConfig = SearchConfigForID(Setting.ServerConfigurations, configId);
            if (serverConfig != null) {
                var parent = serverConfig.Parent;
                var index = parent.Children.IndexOf(serverConfig);
                if (index >= 0 && index < parent.Children.Count - 1) {
                    parent.Children.Remove(serverConfig);
                    parent.Children.Insert(index + 1, serverConfig);
                }
            }
        }

        /// <summary>
        /// The path selects the branch; the first child whose ConfigurationId value equals matchId
        /// is returned, and null when the branch, its children or a match is missing.
        /// </summary>
        public MetaSetting SearchConfigForID(string path, string matchId)
        {
            var list = Settings[path];
            if (list != null) {
                if (list.Children != null) {
                    foreach (var config in list.Children) {
                        if (config[Setting.ConfigurationId]?.ValueStr == matchId)
                            return config;
                    }
                }
            }
            return null;
        }

        public void RemoveConfigID(string ConfigID)
        {
            // Removes only the first match in each branch; an ID found in neither leaves both
            // lists unchanged.
            var settings = Settings[Setting.Configurations];
            for (int i = 0; i < settings.Children.Count(); i++) {
                if (settings.Children[i][Setting.ConfigurationId].ValueStr == ConfigID) {
                    settings.Children.RemoveAt(i);
                    break;
                }
            }

            settings = Settings[Setting.ServerConfigurations];
            for (var i = 0; i < settings.Children.Count(); i++) {
                if (settings.Children[i][Setting.ConfigurationId].ValueStr == ConfigID) {
                    settings.Children.RemoveAt(i);
                    break;
                }
            }
        }

        public string CreateNewConfig()
        {
            // The client and server entries share a fresh GUID so the ID lookups find them as a
            // pair; both are appended at the end of their lists.
            var config                  = new ClientConfiguration(new SharedConfiguration());
            config.ID                   = Guid.NewGuid().ToString();
            config.Name                 = "New configuration";

            var clientSettings          = new MetaSettings(config);
            Settings.GetSetting(Setting.Configurations).AddChild(clientSettings.Root);

            var serverSettings          = _pingServer.GetNewServerConfig();
            serverSettings.GetSetting(Setting.ServerConfigurationId).SetValue(config.ID);
            Settings.GetSetting(Setting.ServerConfigurations).AddChild(serverSettings.Root);

            return config.ID;
        }


        /// <summary>
        /// A thrown exception for a missing server configuration comes after the client copy has
        /// already been added to its parent, so that copy stays in Settings.
        /// </summary>
        public string CloneConfigID(string cloneID)
        {
            var id              = Guid.NewGuid().ToString();
            var cloneConfig     = SearchConfigForID(Setting.Configurations, cloneID);
            if (cloneConfig == null) {
                throw new Exception("Unable to configuration to clone with id of " + cloneID);
            }
            // The copy gets a fresh GUID and the source name plus " Copy", and is added beside the
            // source; the server copy below takes its name from the client configuration.
            var clonedConfig    = cloneConfig.Copy(new MetaSetting(), false);

            clonedConfig[Setting.ConfigurationId].SetValue(id);
            clonedConfig[Setting.ConfigurationName].SetValue(cloneConfig[Setting.ConfigurationName].ValueStr + " Copy");
            cloneConfig.Parent.AddChild(clonedConfig);



            var cloneServerConfig = SearchConfigForID(Setting.ServerConfigurations, cloneID);
            if (cloneServerConfig == null) {
                throw new Exception("Unable to find server configuration to clone with id of " + cloneID);
            }

            var cloneServerConfigModel = cloneServerConfig.Copy(new MetaSetting(), false);
            cloneServerConfigModel[Setting.ConfigurationId].SetValue(id);
            cloneServerConfigModel[Setting.ConfigurationName].SetValue(cloneConfig[Setting.ConfigurationName].ValueStr + " Copy");
            cloneServerConfig.Parent.AddChild(cloneServerConfigModel);

            return id;
        }

        public void Load()
        {
            var license = _currentLicenseGetter();
            var layoutInfo              = _storage.GetClientLayout(license.EffectiveMode);
            // Replaces any previous layout with the stored one for the license's effective mode.
            TraitTree                   = JsonConvert.DeserializeObject<TraitTree>(layoutInfo.Traits);
            _clientSettings             = _storage.GetClientSettings();

            MetaSettings serverSetting  = null;
            var traitTree               = _pingServer.GetSettingMetaUI(SettingsMetaKey);

            // The server part is used only when the reply and both its parts are present;
            // otherwise MergeSettings gets null and the client configurations stay as stored.
            if (traitTree != null && traitTree.Traits != null && traitTree.Settings != null) {
                serverSetting           = MetaSettings.Deserialize(traitTree.Settings);
                serverSetting.Init();
                var serverTrait         =JsonConvert.DeserializeObject<TraitTree>(traitTree.Traits);
                // Merged before PrepareClientConfigurations so the server layout is in TraitTree
                // when Settings is set.
                MergeLayouts(serverTrait);
                
                PrepareClientConfigurations(serverSetting);
            }

            MergeSettings(serverSetting);
        }

        public string GetPingType()
        {
            if (_currentConfigMeta != null) {
                var packet = _currentConfigMeta[Setting.Packets];
                if (packet != null) {
                    return packet[Setting.PacketName].ValueStr;
                }
            }

            // Empty string when no configuration is current or it has no packet entry.
            return "";
        }

        /// <summary>
        /// check if current config has the correct ping type layout. Replaces the previous layout in that case.
        /// </summary>
        /// 
        public void SetInitialPingType()
        {
            var pingType                = _currentConfigMeta[Setting.Packets];
            var pingTypeValue           = pingType[Setting.PacketName];
            var pingTypeLayout          = pingType[Setting.PacketTypeLayout];

            if (!string.IsNullOrEmpty(pingTypeValue.ValueStr)) {
                // Reset is true only when the stored layout has no children. Example: a layout
                // with two children gives false, which is passed on to SetPingType.
                var reset               = pingTypeLayout.Children == null || pingTypeLayout.Children.Count == 0;
                SetPingType(pingTypeValue.ValueStr, reset);
            }
        }

        public void SetPingType(string pingTypeName, bool reset = true)
        {
            var traits                  = _pingServer.GetPacketTypeMeta(pingTypeName);
            // An unknown type returns early, so no layout, template or event changes.
            if (traits == null) return;

            var newTrait          = JsonConvert.DeserializeObject<TraitTree>(traits.Traits);
            MergeLayouts(newTrait);

            var parentTypeSettings      = MetaSettings.Deserialize(traits.Settings);

            // Renamed so the merged root sits under the PacketTypeLayout name in the packet entry.
            parentTypeSettings.Root.Name= MetaUI.Setting.PacketTypeLayout;
            _currentConfigMeta[Setting.Packets].AddWithChildren(parentTypeSettings.Root, reset);

            PingTypeTemplate = traits.Template;

            PingTypeChanged?.Invoke(pingTypeName);
        }

        public void Save()
        {
            // The client branch is written into _clientSettings before the hidden configurations
            // are appended, so stored configurations list visible ones first.
            var configurationsSetting = Settings[Setting.Configurations];
            configurationsSetting.Save(_clientSettings);
            _clientSettings.Configurations.AddRange(_hiddenClientConfigs);
            _storage.SaveClientSettings(_clientSettings);

            var traitTree = Settings.GetSetting(Setting.ServerLayout);
            // Without a server layout branch, only the local settings are written.
            if (traitTree != null) {

                //save client configs back into server
                var serverConfigs = Settings[Setting.ServerConfigurations];
                if (serverConfigs != null && serverConfigs.Children != null) {
                    for (int i = 0; i < serverConfigs.Children.Count; i++) {
                        var serverConfig = serverConfigs.Children[i];
                        // Matched by ID; the name is copied only when non-empty, while shared
                        // settings are always written.
                        var clientConfig = _clientSettings.Configurations.FirstOrDefault(c => c.ID == serverConfig[Setting.ConfigurationId].ValueStr);
                        if (clientConfig != null) {
                            if (!string.IsNullOrEmpty(clientConfig.Name)) {
                                serverConfig[Setting.ConfigurationName].SetValue(clientConfig.Name);
                            }
                            serverConfig[Setting.SharedSettings].Save(clientConfig.Shared);
                        }
                    }
                }

                // Only the ServerLayout branch is wrapped and sent, not the client branch.
                var server              = new MetaSettings();
                server.Root             = traitTree;
                _pingServer.SaveMetaSettings(server);
            }
        }
      

        public void ReloadPage()
        {
            // Does nothing when no handler is attached.
            OnReloadPageNeeded?.Invoke();
        }
    }
}
