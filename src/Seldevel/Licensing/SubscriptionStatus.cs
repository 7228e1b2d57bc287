namespace Seldevel.Licensing
{
    using Remoting;

    /// <summary>
    /// Codes as in SubscriptionStatusShim.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public enum SubscriptionStatus
    {
        Terminated = 0,
        Active = 1,
        Cancelled = 2,
        Failed = 3,
        ExpiredNoServer = 4
    }
}
