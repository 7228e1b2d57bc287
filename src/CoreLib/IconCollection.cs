using Seldevel.Controller;

namespace CoreLib
{
    public delegate void IconCollection(ISentinelConnectionChangedArgs args);
}
