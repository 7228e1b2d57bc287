namespace Seldevel.Controller
{
    using Remoting;

    /// <summary>
    /// Copied in from Seldevel.MagnetoClient.Interface since it no longer exists.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IMagnetoClientConnectionChangedArgs
    {
        /// <summary>
        /// Transmitted as a raw int, so both sides must agree on the meaning of each value.
        /// </summary>
        [Member(1)]
        int State { get; set; }
    }
}
