/*
 * Wraps a Jint JavaScript engine. The constructor requires the static reasonEnabled string to be
 * set first, stores the options and builds the engine through IncreaseConnection, which installs
 * the fixed host values and then replays every value registered with RegisterCommand. Script text
 * enters through CloneStream or ProcessResource. ProcessResource appends each new distinct script
 * to the accumulated source, rebuilds the engine and hands the whole source to ReplaceNode. The
 * Step handler records the current statement's location so ShowIcon and HandleError can report a
 * line, and SearchStore maps that line back to its source text.
 */
using System;
using System.Collections.Generic;


using System.Reflection;
using System.Linq;

namespace CoreLib
{
    public partial class ActivatorProvider
    {
        /// <summary>
        /// Shared by all instances and must be non-null before any instance is constructed; each
        /// engine build exposes it to scripts as "context".
        /// </summary>
        public static string reasonEnabled = null;
        /// <summary>
        /// Exposed to scripts as "consoleEnabled" when an engine is built, so a change affects only
        /// engines built afterwards.
        /// </summary>
        public static bool hb = false;
        bool _debugEnabled;
        IEnumerable<Type> _allowedAssemblies;
        System.Action<Jint.Options> _onConfigure;
        public Jint.Parser.ParserOptions hc = new Jint.Parser.ParserOptions();
        string _engineName = "";
        /// <summary>
        /// Values from RegisterCommand, keyed by script name, kept so that every rebuilt engine
        /// receives them again.
        /// </summary>
        public Dictionary<string, object> hg = new Dictionary<string, object>();

        /// <summary>
        /// Every distinct script text added so far, in order; CloneStream and ProcessResource use
        /// its count to tell whether a script is the first one.
        /// </summary>
        public List<string> hk = new List<string>();
        /// <summary>
        /// Accumulated source that SearchStore splits into lines.
        /// </summary>
        string _commonCode = "";
        static ActivatorProvider()
        {

        }

        /// <summary>
        /// The engine is built last so that ConfigureOptions sees the callback and allowed types
        /// assigned just above.
        /// </summary>
        public ActivatorProvider(System.Action<Jint.Options> configure = null, IEnumerable<Type> allowedTypes = null, bool debugEnabled = false)
        {
            if (reasonEnabled is null)
            {
                throw new Exception("You must define Javascript_E");
            }
            DebugEnabled = debugEnabled;
            AllowedAssemblies = allowedTypes;
            OnConfigure = configure;
            // HandleError calls this to fetch the source text for a line number.
            hh = SearchStore;
            IncreaseConnection();
        }
        public bool DebugEnabled
        {
            get { return _debugEnabled; }
            set { _debugEnabled = value; }
        }

        public IEnumerable<Type> AllowedAssemblies
        {
            get { return _allowedAssemblies; }
            set { _allowedAssemblies = value; }
        }

        public System.Action<Jint.Options> OnConfigure
        {
            get { return _onConfigure; }
            set { _onConfigure = value; }
        }
        public System.Func<int, string> hh;

        public string EngineName
        {
            get { return _engineName; }
            set { _engineName = value; }
        }
        /// <summary>
        /// Stores the value for later rebuilds and also sets it on the current engine at once; a
        /// duplicate name replaces the earlier value.
        /// </summary>
        public ActivatorProvider RegisterCommand(string name, object value)
        {
            if (hg.ContainsKey(name))
            {
                hg[name] = value;
            }
            else
            {
                hg.Add(name, value);
            }
            var dataMap = JintEngine.SetValue(name, value);
            return this;
        }


        /// <summary>
        /// Creates a fresh engine, so earlier script state is lost; registered values are set after
        /// the fixed ones, so a registered name such as "log" replaces the built-in one.
        /// </summary>
        public void IncreaseConnection()
        {
            JintEngine = new Jint.Engine(ConfigureOptions);
            JintEngine.Step += OnStep;
            var SmartCorners = JintEngine.SetValue("debugger", new System.Action<object>(OnDebugger));
            JintEngine.SetValue("log", new Action<string>(Console.WriteLine));

            // add the required commands to the script host
            var lint = JintEngine.SetValue("functions", new ScriptEngine.JavascriptHelper());
            var RemoveMenu = JintEngine.SetValue("context", reasonEnabled);
            var connector = JintEngine.SetValue("consoleEnabled", hb);
            JintEngine.SetValue("SecondsToDisplay", new Func<double, string>(Seldevel.Utils.TimeSpanParser.SecondsToDisplay));
            var extensionHandler = JintEngine.SetValue("TimeSpanFromString", new Func<string, TimeSpan>(Seldevel.Utils.TimeSpanParser.TimeSpanFromString));




            foreach (var item in hg)
            {
                var jsHostLinkConstructor = JintEngine.SetValue(item.Key, item.Value);

            }



        }

        /// <summary>
        /// Runs for each statement because debug mode is on; returning Into keeps stepping inside
        /// calls, so the recorded location is always the latest statement.
        /// </summary>
        Jint.Runtime.Debugger.StepMode OnStep(object sender, Jint.Runtime.Debugger.DebugInformation info)
        {
            _location = info.CurrentStatement.Location;

            return Jint.Runtime.Debugger.StepMode.Into;
        }

        /// <summary>
        /// Line of the last stepped statement, or -1 before any step.
        /// </summary>
        public int ShowIcon
        {
            get
            {

                return _location?.Start.Line ?? -1;
            }
        }
        private Jint.Parser.Location _location;


        private Jint.Engine _jintEngine;
        public Jint.Engine JintEngine
        {
            get { return _jintEngine; }
            private set { _jintEngine = value; }
        }
        /// <summary>
        /// Scripts call debugger(x) to break into an attached .NET debugger; without one, the call
        /// does nothing.
        /// </summary>
        private void OnDebugger(object value)
        {
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();

        }


        /// <summary>
        /// Returns an empty string when lineNumber is 0 or less, or is not below the number of
        /// lines.
        /// </summary>
        public string SearchStore(int lineNumber)
        {
            // CR LF and LF both end a line, so index lineNumber-1 is the source line.
            string[] managers = _commonCode.ToString().Replace("\r\n", "\n").Split('\n');
            if (lineNumber < managers.Count() && lineNumber > 0)
            {

                return (managers[lineNumber - 1]);
            }
            return "";
        }
        /// <summary>
        /// The message is built from the exception, or from its inner exception when the
        /// BitmapScope check returns non-null. Line, column and source line are added when a
        /// location is known, and the result is combined with any text already stored under
        /// "_myTag". Always returns true.
        /// </summary>
        bool HandleError(Exception exception, string source)
        {
            var Notification = exception.Message;

           
            if (BitmapScope.RegisterCommand(exception) != null)
            {
                if (exception.InnerException != null)
                    Notification = exception.InnerException.Message; //get better error description

            }

            Notification = FileLoader.RegisterCommand("MapCode", Notification, " static reasonEnabled return ", source);
            // Prefers the engine's last syntax node and falls back to the stepped location when
            // the engine or node is missing.
            var activeChat = JintEngine?.GetLastSyntaxNode()?.Location ?? _location;
            if (activeChat != null)
            {
                Notification = string.Concat(new object[] { Notification, " " + System.Environment.NewLine + "cs", activeChat.Start.Line, " " + System.Environment.NewLine + "cs", activeChat.Start.Column,
                    " " + System.Environment.NewLine, hh(activeChat.Start.Line) });
            }

            exception.Data["_myTag"] = GroupManager.RegisterCommand(exception.Data["_myTag"]?.ToString(), Notification, System.Environment.NewLine);

            return true;
        }
        /// <summary>
        /// Only the first script is recorded as the source; later calls pass their code straight on
        /// without recording it or rebuilding the engine.
        /// </summary>
        public ActivatorProvider CloneStream(string code)
        {
            if (hk.Count == 0)
            {
                hk.Add(code);
                _commonCode = code;
            }
            return ReplaceNode(code);
        }
        /// <summary>
        /// Three cases: a new distinct script after others is appended and triggers a rebuild; a
        /// repeated script is passed on alone; with no prior scripts the code becomes the whole
        /// source.
        /// </summary>
        public ActivatorProvider ProcessResource(string code)
        {
            if (hk.Count > 0)
            {
                if (hk.IndexOf(code) < 0)
                {
                    hk.Add(code);
                    _commonCode = GroupManager.RegisterCommand(_commonCode, "\r\n", code);
                    // A rebuild clears earlier script state, so the combined source, not just the
                    // new code, has to be passed on.
                    IncreaseConnection();
                    return ReplaceNode(_commonCode);
                }
                return ReplaceNode(code);
            }
            _commonCode = code;
            hk.Add(code);
            return ReplaceNode(code);
        }
        public Jint.Native.JsValue ReduceControl()
        {
            return JintEngine.GetCompletionValue();
        }
        /// <summary>
        /// The caller's callback runs first; AllowClr is then called with no assemblies and, if
        /// types were given, with their assemblies. Debug mode is switched on so the Step handler
        /// runs.
        /// </summary>
        void ConfigureOptions(Jint.Options options)
        {
            _onConfigure?.Invoke(options);
            var dataMap = options.AllowClr(new Assembly[0]);
            if (_allowedAssemblies != null) dataMap = options.AllowClr(_allowedAssemblies.Select(item => item.GetTypeInfo().Assembly).ToArray());

            var SmartCorners = options.DebugMode(true);
        }
    }
}
