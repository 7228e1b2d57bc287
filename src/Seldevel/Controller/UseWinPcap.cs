namespace Seldevel.Controller
{
    using Remoting;

    /// <summary>
    /// Never is the default value. Service builds must keep it.
    /// </summary>
    public enum UseWinPcap
    {
        /// <summary>
        /// Winpcap is an optional viewer component of gui client applications and should never be used in
        /// non-gui environments like services. Magneto, Router and Router Manaement: never
        /// </summary>
        Never,
        IfAvailable,
        Always
    }
}
