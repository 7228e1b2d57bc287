using System;
using System.Collections.Generic;
using CoreLib;
using Seldevel.Licensing;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Kind of packet a generator sends.
    /// </summary>
    public enum GenericPacketType
    {
        ICMP,
        UDP,
        TCP
    }

    /// <summary>
    /// Repeat of a scheduled collection.
    /// </summary>
    public enum RepeatAt
    {
        Never,
        Daily,
        Weekly
    }

    /// <summary>
    /// The generators a collector can use; CollectorSettings picks one by PingTypeID, the first is
    /// the default. One generator instance per kind is shared by all collectors.
    /// </summary>
    public static class PacketGeneratorFactory
    {
        private static readonly Dictionary<string, IPacketGenerator> generators = new Dictionary<string, IPacketGenerator>();

        public static List<PacketGenInfo> RegisteredPacketGenerators { get; } = new List<PacketGenInfo>
        {
            new PacketGenInfo
            {
                ID = ToolbarDesigner.reasonEnabled,
                GenericPacketType = GenericPacketType.ICMP,
                RequiredLicenseMode = LicenseStatusMode.Free,
                CreateGenerator = info => new ToolbarDesigner(),
                CreateSettings = info => new DockingPaneStack()
            },
#pragma warning disable CS0618
            new PacketGenInfo
            {
                ID = LineProvider.reasonEnabled,
                GenericPacketType = GenericPacketType.ICMP,
                RequiredLicenseMode = LicenseStatusMode.Free,
                CreateGenerator = info => new LineProvider { ThreadPrioritySetter = () => { } },
                CreateSettings = info => new SelectionTree()
            },
#pragma warning restore CS0618
            new PacketGenInfo
            {
                ID = ConfigContext.reasonEnabled,
                GenericPacketType = GenericPacketType.ICMP,
                RequiredLicenseMode = LicenseStatusMode.Free,
                CreateGenerator = info => new ConfigContext(),
                CreateSettings = info => new ToolbarLoader()
            },
            new PacketGenInfo
            {
                ID = FileToken.reasonEnabled,
                GenericPacketType = GenericPacketType.ICMP,
                RequiredLicenseMode = LicenseStatusMode.Free,
                CreateGenerator = info => new FileToken(),
                CreateSettings = info => new DriveDictionary()
            }
        };

        /// <summary>
        /// The started generator for the id (the default one for an unknown id).
        /// </summary>
        public static IPacketGenerator GetGenerator(string id)
        {
            PacketGenInfo info = RegisteredPacketGenerators.Find(i => i.ID == id) ?? RegisteredPacketGenerators[0];
            lock (generators)
            {
                if (!generators.TryGetValue(info.ID, out IPacketGenerator generator))
                {
                    generator = info.CreateGenerator(info);
                    generators[info.ID] = generator;
                }
                generator.EnsureStarted();
                return generator;
            }
        }
    }
}
