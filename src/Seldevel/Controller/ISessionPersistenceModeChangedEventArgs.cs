/*
 * Carries the old and the new SessionPersistenceMode side by side, so handlers can compare the two
 * values.
 */
namespace Seldevel.Controller
{
    using Seldevel.Persistence;
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionPersistenceModeChangedEventArgs
    {
        [Member(1)]
        SessionPersistenceMode OldMode { get; set; }
        [Member(2)]
        SessionPersistenceMode NewMode { get; set; }
    }
}
