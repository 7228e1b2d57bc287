/*
 * Change payload with independent Magneto and Sentinel enabled flags, so either, both or neither
 * can be on.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ICloudConnectConfigChangedArgs
    {
        [Member(1)]
        bool MagnetoEnabled { get; set; }

        [Member(2)]
        bool SentinelEnabled { get; set; }
    }
}
