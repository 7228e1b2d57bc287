/*
 * Callback given an OutlineProvider callback, FunctionSettings and a newly-persisted flag.
 */
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public delegate void ViewEventArgs(OutlineProvider persist, FunctionSettings session, bool newlyPersisted);
}
