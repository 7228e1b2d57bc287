using Seldevel.Controller;

namespace CoreLib
{
    /// <summary>
    /// Handler for host alert change events.
    /// </summary>
    public delegate void PartitionSettings(IHostHasAlertChangedArgs args);
}
