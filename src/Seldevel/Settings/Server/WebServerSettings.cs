/*
 * Embedded web server options: an enabled flag, port 7464, and an authentication flag with
 * credentials. Unlike EmailSettings, it overrides no serialization hooks.
 */
using Newtonsoft.Json;
using Seldevel.Common;
using Seldevel.Settings.Server;

namespace Seldevel.Settings.Server
{
    public class WebServerSettings : SettingsBase
    {

        [Setting("false", ProductOS.NotSpecified, true)]
        public bool ServerEnabled { get; set; }
        [Setting(@"7464", ProductOS.NotSpecified, true)]
        public int Port { get; set; }
        [Setting("true", ProductOS.NotSpecified, true)]
        public bool Authenticate { get; set; }
        [Setting]
        public string Username { get; set; }
        [Setting]
        public string Password { get; set; }
    }
}
