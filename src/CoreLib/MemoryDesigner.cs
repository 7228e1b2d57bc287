using Seldevel.Controller;

namespace CoreLib
{
    public delegate void MemoryDesigner(IAggregationProcessState args);
}
