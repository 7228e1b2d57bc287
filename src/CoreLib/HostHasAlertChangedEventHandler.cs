/*
 * Defines a void callback that takes one IHostHasAlertChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void HostHasAlertChangedEventHandler(IHostHasAlertChangedArgs args);
}
