/*
 * Defines a void callback taking one IMagnetoSentinelOnlineStatusChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void MagnetoSentinelOnlineStatusChanged(IMagnetoSentinelOnlineStatusChangedArgs args);
}
