namespace Seldevel.Model
{
    using Remoting;
    using MagHubClient;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IMagnetoConnectionInfo
    {
        [Member(1)]
        MagHubClientConnectionState ConnectionState { get; set; }

        [Member(2)]
        int OpenMagnetoSessions { get; set; }

        [Member(3)]
        string LastConnectionErrorMessage { get; set; }
    }
}
