using Seldevel.Controller;

namespace CoreLib
{
    /// <summary>
    /// Handler for sentinel online status changes.
    /// </summary>
    public delegate void PathManager(IMagnetoSentinelOnlineStatusChangedArgs args);
}
