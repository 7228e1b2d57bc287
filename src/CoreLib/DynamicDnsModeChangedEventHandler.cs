/*
 * Defines a void callback taking one ISessionDynamicDnsModeChangedEventArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void DynamicDnsModeChangedEventHandler(ISessionDynamicDnsModeChangedEventArgs args);
}
