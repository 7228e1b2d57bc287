/*
 * Defines a void callback that takes one ICloudConnectStatusBarArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void CloudConnectStatusBarEvent(ICloudConnectStatusBarArgs args);
}
