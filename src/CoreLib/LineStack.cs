using Seldevel.Controller;

namespace CoreLib
{
    public delegate void LineStack(ISentinelClientConnectionChangedArgs args);
}
