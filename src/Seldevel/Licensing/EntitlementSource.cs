/*
 * Sources of a license entitlement; None is the zero default.
 */
namespace Seldevel.Licensing
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public enum EntitlementSource
    {
        None,
        Bundle,
        KeyCode,
        Trial
    }
}
