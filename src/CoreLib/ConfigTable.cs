namespace CoreLib
{
    using System;
    using System.Dynamic;
    using MetaUI;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Remoting;
    using ScreenService;

    /// <summary>
    /// Server-side screen response, the twin of ImageCollection: BeforeSerialize writes the settings
    /// and working state into the string fields that travel, AfterDeserialize rebuilds them.
    /// HTML and SerializedTraits travel as they are.
    /// </summary>
    [ConstructClass(ConstructType.Server)]
    public class ConfigTable : IScreenResponse
    {
        public string HTML { get; set; }

        public string SerializedTraits { get; set; }

        public string SerializedEditableSettings { get; set; }

        public string SerializedWorkingStateData { get; set; }

        public MetaSettings EditableSettings { get; set; }

        public ExpandoObject WorkingStateData { get; set; }

        /// <summary>
        /// A null member is sent as an empty string.
        /// </summary>
        public void BeforeSerialize()
        {
            SerializedEditableSettings = EditableSettings != null ? EditableSettings.Serialize(false) : String.Empty;
            SerializedWorkingStateData = WorkingStateData != null
                ? JsonConvert.SerializeObject(WorkingStateData, new ExpandoObjectConverter())
                : String.Empty;
        }

        /// <summary>
        /// An empty string gives a null member.
        /// </summary>
        public void AfterDeserialize()
        {
            EditableSettings = String.IsNullOrEmpty(SerializedEditableSettings) ? null : MetaSettings.Deserialize(SerializedEditableSettings);
            WorkingStateData = String.IsNullOrEmpty(SerializedWorkingStateData)
                ? null
                : JsonConvert.DeserializeObject<ExpandoObject>(SerializedWorkingStateData, new ExpandoObjectConverter());
        }
    }
}
