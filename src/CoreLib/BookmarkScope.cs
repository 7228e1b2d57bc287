using Seldevel.Controller;

namespace CoreLib
{
    public delegate void BookmarkScope(IFinalHopOnlyChangedArgs finalHopOnly);
}
