/*
 * Defines a void callback that receives one IClientAlertActionEventArgs argument.
 */
using Seldevel.Alerts;

namespace CoreLib
{
    public delegate void ClientAlertActionTestedHandler(IClientAlertActionEventArgs args);
}
