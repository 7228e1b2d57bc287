/*
 * Defines a void callback that takes one ICloudConnectConfigChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void CloudConnectConfigChangedEvent(ICloudConnectConfigChangedArgs args);
}
