namespace Seldevel.Settings
{
    using Remoting;

    /// <summary>
    /// One named settings profile. Callers only pass profiles on, so no member is read through
    /// the contract.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IBaseConfiguration
    {
    }
}
