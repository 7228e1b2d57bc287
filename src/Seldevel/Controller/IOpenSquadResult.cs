/*
 * Wraps the outcome of opening a squad as a single OpenSquadResultStatus value.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface IOpenSquadResult
    {
        [Member(1)]
        OpenSquadResultStatus Status { get; set; }
    }
    #endregion
}
