using Seldevel.PacketGenerator;

namespace CoreLib
{
    public delegate void DeploymentSite(PacketInformation packet);
}
