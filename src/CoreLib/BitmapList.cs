/*
 * Runs a template through a Jint-based script engine. ReduceControl parses the template into a
 * TreeNodeSet of text chunks and generated script, sorts its source markers, exposes .NET
 * callbacks and values as script globals, executes the script and returns the text it produced.
 * The callbacks write into whichever set is current in `results`. ShowIcon and InsertToolbar swap
 * in a fresh set, run a nested template, append its output to the outer set and then restore it.
 * ProcessResource fetches a string over HTTP, and AssistantContext lets scripts see .NET sequences
 * as JS objects. The nested callbacks use `parent`, which only ReduceControl assigns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Jint;
using Jint.Native;
using Jint.Runtime.Debugger;
using Jint.Runtime.Interop;

using Newtonsoft.Json.Linq;

namespace CoreLib
{
public class BitmapList
{    
    /// <summary>
    /// Public because AssistantContext reads its JintEngine to wrap sequences.
    /// </summary>
    public ActivatorProvider engine;
    
    /// <summary>
    /// The set the script callbacks write to. A nested run replaces it for a while, so every swap
    /// is undone in a finally block.
    /// </summary>
    private TreeNodeSet results;

    public Options jsOptions; // Jint Custom Javascript engine settings

    /// <summary>
    /// Caller-supplied globals, registered in the engine before the run. After the run this
    /// dictionary also receives the indentation value.
    /// </summary>
    Dictionary<string, object> globalState = null;

    /// <summary>
    /// Used to load nested templates and to report generated scripts. It is set only by
    /// ReduceControl.
    /// </summary>
    PageProvider parent;

    DebugInformation debugInformation; // Jint debugger data

    /// <summary>
    /// The options callback also keeps the options object in jsOptions. The debug flag turns on
    /// both Jint's debug mode and the debugger statement, and is passed on to the wrapper.
    /// </summary>
    public BitmapList(bool debug = false) 
    {
        results = new TreeNodeSet();

        // Create JavaScript engine
        engine = new ActivatorProvider(options => {
            this.jsOptions = options;

            options
            .AddObjectConverter(               // Converts a .NET object to a built-in JS type
                new AssistantContext(this)
            )
            .DebugMode(debug)
            .AllowDebuggerStatement(debug);
        }, new Type[] {
            typeof(Debugger_),
            typeof(Outliner),
            typeof(Document)
        }, debug);
    }

    /// <summary>
    /// During a nested ShowIcon or InsertToolbar call this returns the temporary set, not the
    /// top-level one.
    /// </summary>
    public TreeNodeSet RegisterCommand {
		get {
			return results;
		}
	}

    /// <summary>
    /// Script callback that appends the text chunk with this index, taken from the current set, to
    /// that set's output.
    /// </summary>
    public void IncreaseConnection(int index) 
    {
        results.IncreaseConnection(index);
    }

    public void QuoteForm(string msg) 
    {
        results.QuoteForm(msg);
    }

    /// <summary>
    /// Script callback that loads another template by path through parent and parses it into a
    /// fresh set, which also reports that set's markers and script to parent. It then runs the set
    /// and appends the resulting text to the caller's set. The finally restores the outer set even
    /// when loading, parsing or running throws.
    /// </summary>
    public void ShowIcon(string msg)
    {
        var oldResults = results;
        try {
            results = new TreeNodeSet();

            var scriptText = this.parent.SelectEmulator(msg);

            ProcessFactory.RegisterCommand(msg, scriptText, results, this.parent);

            // Convert results to output string.
            var rtn = SearchStore(results);
            oldResults.QuoteForm(rtn);
        }
        finally
        {
            results = oldResults;
        }
    }

    /// <summary>
    /// Works like ShowIcon, except that msg is template text itself rather than a path. It is
    /// parsed with an empty source name and reported to parent under an empty path.
    /// </summary>
    public void InsertToolbar(string msg)
    {
        var oldResults = results;
        try {
            results = new TreeNodeSet();
            var walker = new ProcessFactory(parent, "");

            walker.SearchStore(msg, results);

            parent.RegisterCommand("", results.markers, results.SaveFunction());

            var rtn = SearchStore(results);
            oldResults.QuoteForm(rtn);
        }
        finally
        {
            results = oldResults;
        }
    }

    /// <summary>
    ///  Runs the script collected in the given set and returns its output.
    /// </summary>    
    string SearchStore(TreeNodeSet source) 
    {
        string jsourceAsString = source.SaveFunction(); 

        // The engine name is set again for every run, nested runs included.
        this.engine.EngineName = EditorOptions.RegisterCommand(6237);

        // Points the engine's line lookup at this set's script, so that script lines can be
        // fetched by number while it runs.
        this.engine.hh = (Func<int, string>) source.InsertToolbar;

        // The value the script returns is not used. The result is whatever the script wrote into
        // source through the callbacks.
        object ret = this.engine.CloneStream(jsourceAsString);
        return source.SearchStore();
    }

    /// <summary>
    /// Debugger handler that keeps the latest debug data and asks to step into the next statement.
    /// </summary>
    StepMode Breakpoint(object info, DebugInformation debugData) {
        this.debugInformation = debugData;
        return StepMode.Into;
    }
    /// <summary>
    /// Lets execution continue without stepping.
    /// </summary>
    StepMode PreStep(object info, DebugInformation debugData) {         
        return StepMode.None;
    }

    /// <summary>
    /// Script helper that copies the elements of a .NET sequence into a new object array.
    /// </summary>
    object[] toNodeArray(object where) {
        return toNodeArray( where as IEnumerable<object> );
    }

    object[] toNodeArray(IEnumerable<object> where) { 
        return new List<object>(where).ToArray(); 
    }

    /// <summary>
    /// Script callback. It picks one of two URL formats, depending on whether language equals a
    /// fixed value; in that case issueCache fills the slot that language fills otherwise. It
    /// downloads the reply with gzip decompression and returns the entry for language under a fixed
    /// top-level key of the JSON.
    /// </summary>
    public string ProcessResource(string pluginName, string calleeBundlePath, string issueCache, string language) {
        var response = "";
        var path = "";
        
        if(language.Equals(EditorOptions.RegisterCommand(6268))) {
            path = GroupManager.RegisterCommand(EditorOptions.RegisterCommand(6277), issueCache, EditorOptions.RegisterCommand(6374));
        } else {
            path = GroupManager.RegisterCommand(EditorOptions.RegisterCommand(6383), language, EditorOptions.RegisterCommand(6374));
        }

        HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(path);
        httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;

        try {
            using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse()) {
                using (Stream stream = httpResponse.GetResponseStream()) {
                    using (StreamReader streamReader = new StreamReader(stream)) {
                        response = streamReader.ReadToEnd();
                    }
                }
            }

            return JObject.Parse(response)[EditorOptions.RegisterCommand(6470)][language].ToString();
        } catch (Exception) {
            if (language.Equals(EditorOptions.RegisterCommand(6479)))
            {
                return EditorOptions.RegisterCommand(6490);
            }
            else if (language.Equals(EditorOptions.RegisterCommand(6268)))
            {
                if (issueCache.Equals(EditorOptions.RegisterCommand(6517)))
                {
                    return EditorOptions.RegisterCommand(6524);
                }
            }
            
            // For the language checked above, reaching this point means issueCache did not match,
            // so the second fallback is returned. Every other language gets the last one.
            if (language.Equals(EditorOptions.RegisterCommand(6268)))
            {
                if (!issueCache.Equals(EditorOptions.RegisterCommand(6517)))
                {
                    return EditorOptions.RegisterCommand(6840);
                }
            }
            
            return EditorOptions.RegisterCommand(7152);
        }
    }

    /// <summary>
    /// Script callback. Text that DateTime.Parse accepts comes back as a short date in the current
    /// culture; any other text, such as "abc", is returned unchanged.
    /// </summary>
    public string ReplaceNode(string texto) {
        try {
            DateTime date = DateTime.Parse(texto);
            return date.ToShortDateString();
        } catch (Exception) {
            return texto;
        }
    }

    /// <summary>
    /// Stores provider and globals for the nested callbacks and parses user_script into the shared
    /// results set. It then sorts the markers with DiskService before anything runs.
    /// </summary>
    public string ReduceControl(string filepath, string user_script, Dictionary<string, object> globalState, PageProvider provider) {
        this.parent = provider;
        this.globalState = globalState;

        ProcessFactory.RegisterCommand(filepath, user_script, results, provider);
        this.RegisterCommand.markers.Sort(new TreeNodeSet.DiskService());

        // Each method or value below is registered as an engine global under a fixed name.
        var getText     = engine.RegisterCommand(EditorOptions.RegisterCommand(7159), new Func<string, string, string, string, string>(ProcessResource));
        var isDateTime  = engine.RegisterCommand(EditorOptions.RegisterCommand(7180), new Func<string, string>(ReplaceNode));
        var time        = engine.RegisterCommand(EditorOptions.RegisterCommand(7213), DateTime.UtcNow);
        var include     = engine.RegisterCommand(EditorOptions.RegisterCommand(7226), new Action<string>(ShowIcon));
        var loadFile    = engine.RegisterCommand(EditorOptions.RegisterCommand(7247), new Action<string>(InsertToolbar));
        var outline     = engine.RegisterCommand(EditorOptions.RegisterCommand(7276), new Action<string>(QuoteForm));
        var indentation = engine.RegisterCommand(EditorOptions.RegisterCommand(7287), new Action<int>(IncreaseConnection));
        // The indentation global starts as an empty string. Its value after the run is the one
        // written back below.
        var indents     = engine.RegisterCommand(EditorOptions.RegisterCommand(7308), string.Empty);
        var toArray     = engine.RegisterCommand(EditorOptions.RegisterCommand(7325), new Func<object, object[]>(toNodeArray));
        var console     = engine.RegisterCommand(EditorOptions.RegisterCommand(23), new Action<object>(Console.WriteLine));

        // Caller globals are registered after the built-in ones.
        if (globalState != null) {
            foreach(var kv in globalState) {
                var jsKey    = kv.Key;
                var jsValue  = kv.Value;
                engine.RegisterCommand(jsKey, jsValue);
            }
        }

        var output = SearchStore(results);
        // The engine's final value for the indentation global is written back into the caller's
        // dictionary when one was given.
        if (this.globalState != null)
            this.globalState[EditorOptions.RegisterCommand(7340)] = this.engine.JintEngine.GetValue(EditorOptions.RegisterCommand(7308));        

        // This is the same text that SearchStore already returned into output.
        return results.SearchStore();
    }

    /// <summary>
    /// Object converter added to the engine options in the constructor.
    /// </summary>
    public class AssistantContext : IObjectConverter     {
        private BitmapList _parent;
        public AssistantContext(BitmapList parent) {
            _parent = parent;
        }

        /// <summary>
        /// Only sequences typed as IEnumerable&lt;object&gt; are wrapped, such as object arrays or
        /// List&lt;string&gt;. A string (IEnumerable&lt;char&gt;) or an int[] does not match,
        /// because covariance does not apply to value types. Returning false leaves those to Jint's
        /// own conversion.
        /// </summary>
        public bool TryConvert(object value, out JsValue result){
            var listValue = value as IEnumerable<object>;
            if (listValue != null) {
                // .Net arrays, lists, etc
                result = new ObjectWrapper(_parent.engine.JintEngine, listValue);
                return true;
            }

            result = Undefined.Instance;
            return false;
        }
    }
}
}
