/*
 * Payload reporting CloudConnect's new enabled state as a single flag.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface ICloudConnectStatusChangedArgs
    {
        [Member(1)]
        bool Enabled { get; set; }
    }
    #endregion
}
