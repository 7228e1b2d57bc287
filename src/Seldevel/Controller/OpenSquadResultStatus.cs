/*
 * Outcomes of opening a squad, used by IOpenSquadResult.Status; Success is the zero value.
 */
namespace Seldevel.Controller
{
    public enum OpenSquadResultStatus
    {
        Success,
        SquadNotFound,
        AlreadyOpen
    }
}
