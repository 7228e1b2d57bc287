using Seldevel.Controller;

namespace CoreLib
{
    public delegate void DomainList(ITargetHostChangedArgs args);
}
