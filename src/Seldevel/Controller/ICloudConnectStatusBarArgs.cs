/*
 * Status bar payload with a session limit and a count of running sessions, both ints.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface ICloudConnectStatusBarArgs
    {
        [Member(1)]
        int SessionLimit { get; set; }

        [Member(2)]
        int RunningSessions { get; set; }
    }
    #endregion
}
