namespace ScreenService
{
    using Remoting;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using CoreLib;
    using Jint;
    using Newtonsoft.Json;

    /// <summary>
    /// Server side of the screen service: runs a page script with a set of named values and returns
    /// the rendered HTML with settings and traits.
    /// </summary>
    public class ScreenServer : RemotableService, IScreenService
    {
        public event ActivatorLoader OnScriptAboutToLoad;

        private PageProvider _loader;

        public ScreenServer(PageProvider loader, IServerTransport transport)
            : base(transport, CoreLib.EditorOptions.RegisterCommand(1494), true)
        {
            this._loader = loader;
            // The client proxy (OutlineManager) sends these hidden member names.
            AnswerAs(CoreLib.EditorOptions.RegisterCommand(1076), nameof(GetPage));
            AnswerAs(CoreLib.EditorOptions.RegisterCommand(1091), nameof(DoAction));
            AnswerAs(CoreLib.EditorOptions.RegisterCommand(1108), nameof(GetBinaryResource));
            AnswerAs(CoreLib.EditorOptions.RegisterCommand(1143), nameof(GetStringResource));
        }

        public PageProvider ResourceLoader
        {
            get
            {
                return _loader;
            }
        }

        public Dictionary<string, object> ScriptAddins = new Dictionary<string, object>();
        public Dictionary<string, Func<object>> ScriptAddinSetters = new Dictionary<string, Func<object>>();

        public bool DebugEnabled { get; set; }

        /// <summary>
        /// Actions are rendered exactly like page requests.
        /// </summary>
        public IScreenResponse DoAction(IScreenRequest request)
        {
            var response =
                GetPage(request);
            return response;
        }

        public IScreenResponse GetPage(IScreenRequest request)
        {
            // All values are added to one dictionary with Add, so a name used twice, such as an
            // addin clashing with a built-in, throws.
            var args = new Dictionary<string, Object>();
            var helper = new AlertScriptHelper();
            helper.Result = new ConfigTable();
            helper.request = request;
            helper.MetaDataSet = false;
            helper.pageName = Path.GetFileNameWithoutExtension(request.Page);
            helper._loader = this._loader;
            // Add any addins we want to make available to the script context

            this.ScriptAddins.ToList().ForEach(x => args.Add(x.Key, x.Value));
            // Setter addins are invoked per request, so each render gets a fresh value.
            this.ScriptAddinSetters.ToList().ForEach(x => args.Add(x.Key, x.Value.Invoke()));
            // Traits are not yet loaded at this point, so this entry is always null; scripts see
            // merged traits through the engine value MergeTraitsFromString sets.
            args.Add(CoreLib.EditorOptions.RegisterCommand(1178), helper.Traits?.Root);
            args.Add(CoreLib.EditorOptions.RegisterCommand(1191), new Action<string, string>(helper.MergeTraitsFromFile));
            args.Add(CoreLib.EditorOptions.RegisterCommand(1230), new Action<string, string>(helper.MergeTraitsFromString));
            args.Add(CoreLib.EditorOptions.RegisterCommand(1273), new Action<object>(helper.SetMetaData));
            args.Add(CoreLib.EditorOptions.RegisterCommand(1296), request.EditableSettings);
            // The same working-state object is exposed under two names, so a change through either
            // is seen through the other.
            args.Add(CoreLib.EditorOptions.RegisterCommand(1313), request.WorkingStateData);
            args.Add(CoreLib.EditorOptions.RegisterCommand(1338), request.WorkingStateData);
            args.Add(CoreLib.EditorOptions.RegisterCommand(1347), request.RequestParams ?? new ExpandoObject());
            args.Add(CoreLib.EditorOptions.RegisterCommand(1360), CoreLib.BookmarkDesigner.aeu);

            if (!request.ForAlerts)
            {
                var viewHelpers = new List<ViewHelper> { Seldevel.PacketGenerator.NetworkInterfaceData.AutomaticNetworkInterface };
                viewHelpers.AddRange(
                    IconList.SearchStore((ex) => { }));
                args.Add(CoreLib.EditorOptions.RegisterCommand(1383),
                    viewHelpers);
            }

            helper.template = new BitmapList(this.DebugEnabled);
            // A page without an extension is treated as a folder and the registered default file
            // name is appended, e.g. "home" becomes "home/<default>".
            if (String.IsNullOrEmpty(Path.GetExtension(request.Page ?? "")))
            {
                request.Page = Path.Combine(request.Page ?? "", CoreLib.EditorOptions.RegisterCommand(1418));
            }

            var pageSource = _loader.SelectEmulator(request.Page);
            // Subscribers can prepare the script engine before the page runs.
            this.OnScriptAboutToLoad?.Invoke(helper.template.engine.JintEngine,
                this._loader,
                helper.template.RegisterCommand);

            helper.Result.HTML = helper.template.ReduceControl(request.Page,
                pageSource,
                args,
                this._loader);
            helper.Result.WorkingStateData = request.WorkingStateData;

            // Output of one character or less counts as empty and the fallback page is rendered
            // instead; an empty fallback page itself is returned as it is.
            if ((String.IsNullOrEmpty(helper.Result.HTML) || helper.Result.HTML.Length <= 1)
                && request.Page != CoreLib.EditorOptions.RegisterCommand(1441)
                && request.Page != Path.Combine(CoreLib.EditorOptions.RegisterCommand(1441), CoreLib.EditorOptions.RegisterCommand(1418)))
            {
                request.Page = CoreLib.EditorOptions.RegisterCommand(1441);
                return GetPage(request);
            }

            // If the script never called SetMetaData, the request's own settings are echoed back.
            if (!helper.MetaDataSet)
            {
                if (request.EditableSettings != null)
                {
                    helper.Result.EditableSettings = request.EditableSettings;
                    helper.Result.SerializedTraits = JsonConvert.SerializeObject(helper.Traits);
                    helper.MetaDataSet = true;
                }
                else
                {
                    // Settings are null here, so this stores the shared default settings.
                    helper.SetMetaData(request.EditableSettings);
                }
            }

            return helper.Result;
        }

        public string GetStringResource(string resource)
        {
            return _loader.SelectEmulator(resource);
        }

        public byte[] GetBinaryResource(string resource)
        {
            return _loader.InsertToolbar(resource);
        }

        protected internal class AlertScriptHelper
        {
            protected internal PageProvider _loader;

            protected internal BitmapList template;

            protected internal IScreenRequest request;

            protected internal ConfigTable Result;

            protected internal bool MetaDataSet;

            protected internal string pageName;

            public AlertScriptHelper()
            {
            }

            /// <summary>
            /// Exposed to scripts; besides storing the settings it rebinds them in the engine so
            /// later script code sees the new value.
            /// </summary>
            public void SetMetaData(object data)
            {
                if (data == null)
                {
                    Result.EditableSettings = PaneSerializer.reasonEnabled;
                }
                else
                {
                    Result.EditableSettings = new MetaUI.MetaSettings(data);
                }

                template.engine.RegisterCommand(CoreLib.EditorOptions.RegisterCommand(1296),
                    Result.EditableSettings);
                MetaDataSet = true;
            }

            protected internal MetaUI.TraitTree Traits;

            public void MergeTraitsFromFile(string Filename, string mergePath)
            {
                var traitStr = _loader.SelectEmulator(Filename);
                MergeTraitsFromString(traitStr, mergePath);
            }

            /// <summary>
            /// The first call sets the tree; later calls merge into it, at the node named by
            /// mergePath or at the default node when the path is empty.
            /// </summary>
            public void MergeTraitsFromString(string traitStr, string mergePath)
            {
                if (Traits == null)
                {
                    Traits = JsonConvert.DeserializeObject<MetaUI.TraitTree>(traitStr);
                    Traits.Settings = Result.EditableSettings;
                }
                else
                {
                    var outputId = MemorySerializer.reasonEnabled;

                    if (!String.IsNullOrEmpty(mergePath))
                    {
                        outputId = Traits.Root[mergePath];
                    }

                    // Strips a leading or trailing byte-order mark or zero-width space, which
                    // would stop the JSON from parsing; only later merges get this trim.
                    traitStr = traitStr.Trim(new char[] { '\uFEFF', '\u200B' });
                    var incomingTraits = JsonConvert.DeserializeObject<MetaUI.TraitTree>(traitStr);
                    incomingTraits.Settings = Result.EditableSettings;
                    Traits.MergeTraits(incomingTraits, outputId, false);
                }

                // Rebinds the root in the engine after every merge so the script sees the current
                // tree.
                template.engine.RegisterCommand(CoreLib.EditorOptions.RegisterCommand(1178),
                    Traits.Root);
            }
        }
    }
}
