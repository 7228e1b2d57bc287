/*
 * Carries a received message text together with a Disable flag.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IMaghubBetaMessageReceivedArgs
    {
        [Member(1)]
        string Message { get; set; }

        [Member(2)]
        bool Disable { get; set; }
    }
}
