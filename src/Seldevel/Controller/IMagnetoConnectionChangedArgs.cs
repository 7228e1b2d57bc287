namespace Seldevel.Controller
{
    using Remoting;

    /// <summary>
    /// Copied in from Seldevel.MagnetoClient.Interface since it no longer exists.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IMagnetoConnectionChangedArgs
    {
        /// <summary>
        /// True on connect and false on disconnect.
        /// </summary>
        [Member(1)]
        bool Connected { get; set; }
    }
}
