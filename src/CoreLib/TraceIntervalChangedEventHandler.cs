/*
 * Defines a void callback that takes one ITraceIntervalChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void TraceIntervalChangedEventHandler(ITraceIntervalChangedArgs interval);
}
