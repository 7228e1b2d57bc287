/*
 * Cloud link state, kept as two parallel groups of flag, protocol URL and deleted URL.
 * SettingStorage sets a flag and its URL when a config link is used and clears them when
 * unlinking. The agent fields sit beside these groups, and the Setting attributes give every
 * string an empty value.
 */
using Newtonsoft.Json;
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class CloudServerSettings : SettingsBase
    {
        [Setting("false", ProductOS.NotSpecified, true)]
        public bool IsMagnetoClient { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string MagnetoConfigProtocolUrl { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string DeletedMagnetoConfigProtocolUrl { get; set; }
        [Setting("false", ProductOS.NotSpecified, true)]
        public bool IsSentinelClient { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string AgentLinkID { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string AgentName { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string SentinelConfigProtocolUrl { get; set; }
        [Setting("", ProductOS.NotSpecified, true)]
        public string DeletedSentinelConfigProtocolUrl { get; set; }
    }
}
