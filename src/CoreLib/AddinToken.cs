using Seldevel.Persistence;

namespace CoreLib
{
    public delegate void AddinToken(ISquad runningSquad);
}
