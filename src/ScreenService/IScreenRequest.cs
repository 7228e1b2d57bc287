/*
 * Remoting contract for a screen request: a page name plus three values carried as serialized
 * strings, each paired with a MetaSettings or ExpandoObject view, with hooks marked
 * BeforeSerialize and AfterDeserialize.
 */
using MetaUI;

using Remoting;
using System.Dynamic;

namespace ScreenService
{
    [Contract(1)]
    public interface IScreenRequest
    {
        [Member(1)]
        string Page { get; set; }

        [Member(2)]
        string SerializedEditableSettings { get; set; }
        MetaSettings EditableSettings { get; set; }

        [Member(3)]
        string SerializedWorkingStateData { get; set; }
        /// <summary>
        /// Get-only and carries no Member tag, unlike SerializedWorkingStateData (Member 3) above
        /// it.
        /// </summary>
        ExpandoObject WorkingStateData { get; }

        [Member(4)]
        string SerializedRequestParams { get; set; }
        ExpandoObject RequestParams { get; }

        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();

        bool ForAlerts { get; }
    }
}
