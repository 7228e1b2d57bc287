/*
 * Settings holder for a packet generator, keeping every option in one dynamic ExpandoObject marked
 * as a setting.
 */
using System.Collections.Concurrent;
using System.Dynamic;
using Seldevel.Settings;

namespace Seldevel.PacketGenerator {
    public class JavascriptPacketGenSettings : SettingsBase, IPacketGeneratorSettings {
        public JavascriptPacketGenSettings() { }
        [Setting] public ExpandoObject Settings { get; set; }
    }
}
