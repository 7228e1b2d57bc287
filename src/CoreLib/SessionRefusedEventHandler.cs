/*
 * Defines a void callback that takes one ISessionRefusedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void SessionRefusedEventHandler(ISessionRefusedArgs args);
}
