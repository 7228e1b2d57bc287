/*
 * Describes one packet generator and carries factory delegates that build its generator and its
 * settings.
 */
using System;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;
using Utils;

namespace Seldevel.PacketGenerator
{
    public class PacketGenInfo
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public GenericPacketType GenericPacketType { get; set; }

        public JObject OtherParameters;

        public LicenseStatusMode RequiredLicenseMode { get; set; }

        public CoreLib.BookmarkTable SettingMetaFactory { get; set; }

        public Func<PacketGenInfo, IPacketGenerator> CreateGenerator { get; set; }

        public Func<PacketGenInfo, IPacketGeneratorSettings> CreateSettings { get; set; }

        public Settings.IMetaStuff GetSettingMeta()
        {
            // Builds new settings through CreateSettings and passes them, with this entry, to
            // SettingMetaFactory, so both delegates must be set.
            return SettingMetaFactory(this, CreateSettings(this));
        }
    }
}
