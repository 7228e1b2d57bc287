/*
 * Defines a void callback that takes one ITraceEventArgs argument.
 */
using Seldevel.Model;

namespace CoreLib
{
    public delegate void TraceHopEventHandler(ITraceEventArgs args);
}
