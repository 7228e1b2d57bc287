/*
 * Remoting contract for a screen response carrying HTML, serialized traits, editable settings and
 * working state, tagged 1, 2, 4 and 5, so a new member needs a distinct number.
 */
using MetaUI;

using Remoting;
using System.Dynamic;

namespace ScreenService
{
    [Contract(1)]
    public interface IScreenResponse
    {
        [Member(1)]
        string HTML { get; set; }
        
        [Member(2)]
        string SerializedTraits { get; set; }

        [Member(4)]
        string SerializedEditableSettings { get; set; }

        [Member(5)]
        string SerializedWorkingStateData { get; set; }

        MetaSettings EditableSettings { get; set; }
        ExpandoObject WorkingStateData { get; }

        [BeforeSerialize]
        void BeforeSerialize();

        [AfterDeserialize]
        void AfterDeserialize();
    }
}
