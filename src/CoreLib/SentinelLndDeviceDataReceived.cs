/*
 * Defines a void callback that takes one ISentinelLndDeviceDataArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void SentinelLndDeviceDataReceived(ISentinelLndDeviceDataArgs args);
}
