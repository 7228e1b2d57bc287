using Seldevel.Controller;

namespace CoreLib
{
    public delegate void ActivatorTable(ISentinelOfflineNotificationArgs args);
}
