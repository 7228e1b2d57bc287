/*
 * Carries both the old and the new DynamicDnsMode, so a handler sees the transition, such as Off
 * to Auto.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionDynamicDnsModeChangedEventArgs
    {
        [Member(1)]
        DynamicDnsMode OldMode { get; set; }
        [Member(2)]
        DynamicDnsMode NewMode { get; set; }
    }
}
