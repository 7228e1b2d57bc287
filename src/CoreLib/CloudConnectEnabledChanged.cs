/*
 * Defines a void callback that takes one ICloudConnectStatusChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void CloudConnectEnabledChanged(ICloudConnectStatusChangedArgs args);
}
