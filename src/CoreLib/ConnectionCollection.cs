using Seldevel.Controller;

namespace CoreLib
{
    public delegate void ConnectionCollection(ICloudConnectConfigChangedArgs args);
}
