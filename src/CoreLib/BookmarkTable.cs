using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    public delegate IMetaStuff BookmarkTable(PacketGenInfo info, IPacketGeneratorSettings genSettings);
}
