/*
 * Four condition states, each with a display name: passing or failing, steady or newly changed;
 * PassAlreadyPassed is 0 and the default.
 */
using System.ComponentModel.DataAnnotations;

namespace Seldevel.Alerts
{
    public enum ConditionTriggeredState
    {
        [Display(Name = "Passing")]
        PassAlreadyPassed,

        [Display(Name = "Started Passing")]
        PassChanged,

        [Display(Name = "Failing")]
        FailAlreadyFailed,

        [Display(Name = "Started Failing")]
        FailChanged
    }
}
