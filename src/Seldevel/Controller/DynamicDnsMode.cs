/*
 * Two-state switch, Off or Auto; Off is the zero default for unset values.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public enum DynamicDnsMode
    {
        Off,
        Auto
    }
}
