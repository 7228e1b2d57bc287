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
    /// Client-side screen request whose dynamic members travel as JSON strings; BeforeSerialize
    /// fills the string fields and AfterDeserialize rebuilds the objects from them.
    /// </summary>
    [ConstructClass(ConstructType.Client)]
    public class ImageCollection : IScreenRequest
    {
        private System.String page;
        private System.String serializedEditableSettings;
        private MetaSettings editableSettings;
        private System.String serializedWorkingStateData;
        private System.String serializedRequestParams;
        private ExpandoObject requestParams;
        /// <summary>
        /// Starts as an empty object so scripts get a working-state object even before any state
        /// has been sent.
        /// </summary>
        private ExpandoObject workingStateData = new ExpandoObject();

        public System.String Page
        {
            get
            {
                return this.page;
            }
            set
            {
                this.page = value;
            }
        }

        public System.String SerializedEditableSettings
        {
            get
            {
                return this.serializedEditableSettings;
            }
            set
            {
                this.serializedEditableSettings = value;
            }
        }

        public MetaSettings EditableSettings
        {
            get
            {
                return this.editableSettings;
            }
            set
            {
                this.editableSettings = value;
            }
        }

        public System.String SerializedWorkingStateData
        {
            get
            {
                return this.serializedWorkingStateData;
            }
            set
            {
                this.serializedWorkingStateData = value;
            }
        }

        public ExpandoObject WorkingStateData
        {
            get
            {
                return this.workingStateData;
            }
            set
            {
                this.workingStateData = value;
            }
        }

        public System.String SerializedRequestParams
        {
            get
            {
                return this.serializedRequestParams;
            }
            set
            {
                this.serializedRequestParams = value;
            }
        }

        public ExpandoObject RequestParams
        {
            get
            {
                return this.requestParams;
            }
            set
            {
                this.requestParams = value;
            }
        }

        public bool ForAlerts
        {
            get
            {
                // True only when a page is set and its path contains the marker text; GetPage then
                // skips adding the view helpers.
                return this.Page != null && this.Page.Contains(CoreLib.EditorOptions.RegisterCommand(1063));
            }
        }

        /// <summary>
        /// Call before sending: the serialized strings are what travel, so changes to the object
        /// members after this call are not sent.
        /// </summary>
        public void BeforeSerialize()
        {
            if (this.WorkingStateData != null)
            {
                var workingState = WorkingStateData;
                // A one-slot converter array; ExpandoObjectConverter keeps nested JSON objects as
                // ExpandoObjects instead of JObjects on the way back.
                var workingStateConverters = ComponentSite.RegisterCommand(1);
                workingStateConverters[0] = new ExpandoObjectConverter();
                this.SerializedWorkingStateData = JsonConvert.SerializeObject(workingState,
                    workingStateConverters);
            }
            else
            {
                // A null member becomes an empty string, which AfterDeserialize treats as "nothing
                // sent".
                this.SerializedWorkingStateData = String.Empty;
            }

            if (this.RequestParams != null)
            {
                var parameters = RequestParams;
                var parameterConverters = CoreLib.ComponentSite.RegisterCommand(1);
                parameterConverters[0] = new ExpandoObjectConverter();
                this.SerializedRequestParams = JsonConvert.SerializeObject(parameters,
                    parameterConverters);
            }
            else
            {
                this.SerializedRequestParams = String.Empty;
            }

            if (this.EditableSettings != null)
            {
                // Settings are written through their own Serialize method rather than Json.NET.
                this.SerializedEditableSettings = this.EditableSettings.Serialize(false);
            }
            else
            {
                this.SerializedEditableSettings = String.Empty;
            }
        }

        /// <summary>
        /// Empty strings leave WorkingStateData and RequestParams as they were, so the working
        /// state keeps its empty default.
        /// </summary>
        public void AfterDeserialize()
        {
            if (!String.IsNullOrEmpty(this.SerializedWorkingStateData))
            {
                var workingStateJson = SerializedWorkingStateData;
                var workingStateConverters = ComponentSite.RegisterCommand(1);
                workingStateConverters[0] = new ExpandoObjectConverter();
                this.WorkingStateData =
                    JsonConvert.DeserializeObject<ExpandoObject>(
                        workingStateJson,
                        workingStateConverters);
            }

            if (!String.IsNullOrEmpty(this.SerializedRequestParams))
            {
                var parametersJson = SerializedRequestParams;
                var parameterConverters = ComponentSite.RegisterCommand(1);
                parameterConverters[0] = new ExpandoObjectConverter();
                this.RequestParams = JsonConvert.DeserializeObject<ExpandoObject>(
                    parametersJson,
                    parameterConverters);
            }

            if (!String.IsNullOrEmpty(this.SerializedEditableSettings))
            {
                this.EditableSettings =
                    MetaSettings.Deserialize(
                        this.SerializedEditableSettings);
            }
            else
            {
                // Unlike the other two members, missing settings are replaced with a shared
                // default value rather than left unchanged.
                this.EditableSettings = PaneSerializer.reasonEnabled;
            }
        }
    }
}
