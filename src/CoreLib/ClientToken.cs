using Seldevel.Controller;

namespace CoreLib
{
    public delegate void ClientToken(ICloudConnectMessageArgs args);
}
