/*
 * Bridges an AngleSharp DOM and a LiteHtml rendering container so that form elements in loaded
 * markup become control objects that scripts and the UI can drive. A page load parses the markup,
 * passes every HTML element through a factory that wraps inputs, textareas, selects and buttons,
 * stores each wrapper under its integer tag ident, and then renders the serialized DOM. Mutation
 * observers keep that dictionary in step with later DOM edits: they register added subtrees,
 * release removed ones and forward attribute changes. During rendering the container calls back to
 * pick which tags get custom elements and to map a marker attribute back to a registered control.
 * Control clicks and changes, and anchors with a particular prefix, run script text through the
 * engine, which IncreaseConnection or the JSEngine setter must supply first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LiteHtmlSharp;
using AngleSharp;


namespace CoreLib {
  public class ReferenceContext: PartitionHelper{

    public const string reasonEnabled = "data-control-ident";

    private Container container;
    public Container LiteHtmlContainer {
      get { return container; }
      private set { container = value; }
    }
    /// <summary>
    /// Null until IncreaseConnection runs or the setter is used; the click, change and anchor
    /// handlers call into it without checking.
    /// </summary>
    private ActivatorProvider jsEngine;

    public ActivatorProvider JSEngine
    {
      get { return jsEngine; }
      set { jsEngine = value; }
    }

    private AngleSharp.Html.Parser.HtmlParser htmlParser;
    private AngleSharp.Html.Dom.IHtmlDocument document;
    public event Action<Seldevel.ScriptedDOMPage.ControlHtmlElement> QuoteForm;

    public event Action<Seldevel.ScriptedDOMPage.ControlHtmlElement> ShowIcon;

    public event Action<string> InsertToolbar;

    public event Action SearchStore;

    public event Action<string> SaveFunction;
    public event Action DisconnectCondition;

    /// <summary>
    /// These public delegates are raised only by the private relay methods near the end of the
    /// class; a null delegate makes its relay do nothing.
    /// </summary>
    public Action dataMap;

    public Action categoryEnabled;

    public Action lockCache;

    public Action queryCollection;

    public Action currentGenerator;

    public Action lastUserData;

    public Action optionsSet;

    private OutlineInfo scriptSource;

    public OutlineInfo GetScriptSource
    {
      get { return scriptSource; }
      set { scriptSource = value; }
    }

    /// <summary>
    /// Appended in IncreaseConnection to the built-in types passed to the engine; a null array
    /// makes Concat throw there.
    /// </summary>
    private System.Type[] extraTypes;
    /// <summary>
    /// May be null, and then mutation records are handled inline on the observer's thread; it is
    /// also handed to every control the factory creates.
    /// </summary>
    private RegistryType dispatcher;
    /// <summary>
    /// Keyed by each control's LiteHtmlTagIdent; Add in CloseNode throws if two controls share an
    /// ident.
    /// </summary>
    private Dictionary<int, Seldevel.ScriptedDOMPage.ControlHtmlElement> controls = new Dictionary<int, Seldevel.ScriptedDOMPage.ControlHtmlElement>();

    /// <summary>
    /// Lazily yields a name and Encoding pair for each encoding the runtime reports, one per
    /// GetEncodings entry.
    /// </summary>
    static IEnumerable<Tuple<string, Encoding>> CloneStream() {
      var encodingInfos = Encoding.GetEncodings();
      for (int i = 0;i < encodingInfos.Length;i++) {
        var info = encodingInfos[i];
        yield return Tuple.Create(info.Name, info.GetEncoding());
      }
    }

    /// <summary>
    /// For an anchor url such as prefix + "f()", the split with a limit of 2 leaves an empty first
    /// piece that RemoveEmptyEntries drops, so [0] is "f()". The engine is named after the full url
    /// before that text runs; urls without the prefix (compared ignoring case) are ignored.
    /// </summary>
    private void ProcessResource(string url) {
      if (url.StartsWith(EditorOptions.RegisterCommand(9560), StringComparison.OrdinalIgnoreCase)) {
        string script = url.Split(new[] {EditorOptions.RegisterCommand(9560)}, 2, StringSplitOptions.RemoveEmptyEntries) [0];
        JSEngine.EngineName = EditorOptions.RegisterCommand(9583) + url;
        JSEngine.CloneStream(script);
      }
    }

    public ReferenceContext(Container liteHtmlContainer, RegistryType dispatch, System.Type[] conversionTypes) {
      extraTypes = conversionTypes;
      LiteHtmlContainer = liteHtmlContainer;
      dispatcher = dispatch;
      LiteHtmlContainer.ShouldCreateElementCallback = ListRegistry;
      LiteHtmlContainer.CreateElementCallback = ClosePciture;
      LiteHtmlContainer.AnchorClicked += ProcessResource;
      // The browsing context gets an event loop that runs each queued task at once on the calling
      // thread.
      htmlParser = new AngleSharp.Html.Parser.HtmlParser(new AngleSharp.Html.Parser.HtmlParserOptions(), AngleSharp.BrowsingContext.New(AngleSharp.Configuration.Default.With<AngleSharp.Browser.IEventLoop>(context => new SynchronousEventLoop())));
    }
    /// <summary>
    /// Copies the laid-out position and size of each control's element from the rendered document
    /// onto the control, skipping controls the document cannot find by ident.
    /// </summary>
    public void ReplaceNode() {
      foreach(var poDocElem in controls.Values) {
        var _current = LiteHtmlContainer.Document.GetElementInfo(poDocElem.LiteHtmlTagIdent);
        if (_current==null)continue;
        poDocElem.SetRect(_current.PosX,_current.PosY,_current.Width,_current.Height);
      }
    }
    /// <summary>
    /// Replaces any earlier engine with one that exposes the four built-in types plus the extra
    /// conversion types.
    /// </summary>
    public void IncreaseConnection() {

      var types = new[] {
        typeof(DocumentManager),
        typeof(Seldevel.ScriptedDOMPage.ControlHtmlElement),
        typeof(PackageOptions),typeof(ActivatorProvider)}.Concat(extraTypes);

      JSEngine = new ActivatorProvider(null, types, false);
      JSEngine.EngineName=EditorOptions.RegisterCommand(9614);
    }

    /// <summary>
    /// Loads a page: controls of an earlier page are released, the markup is parsed into the
    /// document, whose later changes are watched so controls added or removed by scripts follow,
    /// the controls in the markup are registered, and the page is rendered.
    /// </summary>
    public void RegisterCommand(string html) {
      // Earlier controls must be released before the new parse replaces the document, or their
      // removal notifications would be lost.
      SearchProcess();
      // A null argument is parsed as an empty page.
      document = htmlParser.ParseDocument(html ?? string.Empty);
      var observer = new AngleSharp.Dom.MutationObserver(CloseOutline);
      observer.Connect(document.DocumentElement, childList: true, subtree: true);
      // Controls are registered before rendering so that ClosePciture, called by the container
      // during Render, can find them by ident.
      ResolveSolution(document.DocumentElement);
      ReduceControl();
    }

    public void ReduceControl() {
      // Renders the current serialized DOM, so script edits show only after this is called again.
      LiteHtmlContainer.Render(document.DocumentElement.OuterHtml);
    }
    /// <summary>
    /// Does nothing on the first load, when no document exists yet.
    /// </summary>
    private void SearchProcess() {
      if (document != null) {
        foreach (var control in controls.Values) {
          control.TriggerRemovedFromDom();
        }
        controls.Clear();
      }
    }

    private AngleSharp.Dom.INode[] SelectEmulator(AngleSharp.Dom.IElement parent, string html) {
      // ToArray fixes the parsed list before appending, so moving each node into parent does not
      // change what the loop walks; the document observer then sees the additions.
      var nodes = htmlParser.ParseFragment(html, parent).ToArray();
      foreach (var dataSnapshotNode in nodes) {
        parent.AppendChild(dataSnapshotNode);
      }
      return nodes;
    }

    /// <summary>
    /// Depth-first: returns the node's own registered control if it has one, otherwise the first
    /// control found among its descendants. int.Parse throws on a non-numeric marker value.
    /// </summary>
    private Seldevel.ScriptedDOMPage.ControlHtmlElement JoinCondition(AngleSharp.Dom.INode poNode) {
      var htmlElement = poNode as AngleSharp.Html.Dom.IHtmlElement;
      if (htmlElement != null && htmlElement.HasAttribute(EditorOptions.RegisterCommand(9523))) {
        if (controls.TryGetValue(int.Parse(htmlElement.GetAttribute(EditorOptions.RegisterCommand(9523))), out var control)) {
          return control;
        }
      }
      return poNode.ChildNodes.Select(JoinCondition).FirstOrDefault(found => found != null);
    }

    private Seldevel.ScriptedDOMPage.ControlHtmlElement DetachForm(AngleSharp.Dom.IElement parent, string html) {
      // Returns a control only if the new elements are already registered when the search runs;
      // otherwise null.
      return SelectEmulator(parent, html).Select(JoinCondition).FirstOrDefault(found => found != null);
    }

    /// <summary>
    /// When a dispatcher exists, record handling runs through its Invoke instead of on the
    /// observer's thread.
    /// </summary>
    private void CloseOutline(AngleSharp.Dom.IMutationRecord[] poRecords, AngleSharp.Dom.MutationObserver observer) {
      if (dispatcher == null) {
        DisposeWindow(poRecords, observer);
      } else {
        dispatcher.Invoke(() => DisposeWindow(poRecords, observer));
      }
    }
    /// <summary>
    /// Pre-order walk that offers every HTML element in the subtree to CloseNode.
    /// </summary>
    private void ResolveSolution(AngleSharp.Dom.INode node) {
      if (node as AngleSharp.Html.Dom.IHtmlElement != null) {
        CloseNode(node as AngleSharp.Html.Dom.IHtmlElement);
      }
      foreach (var child in node.ChildNodes) {
        ResolveSolution(child);
      }
    }
    /// <summary>
    /// Inverse of ResolveSolution for removed subtrees: each registered control found is notified
    /// and then dropped from the dictionary.
    /// </summary>
    private void DetachConfig(AngleSharp.Dom.INode node) {
      if (node as AngleSharp.Html.Dom.IHtmlElement != null) {
        var htmlElement = node as AngleSharp.Html.Dom.IHtmlElement;
        if (htmlElement.HasAttribute(EditorOptions.RegisterCommand(9523))) {
          if (controls.TryGetValue(int.Parse(htmlElement.GetAttribute(EditorOptions.RegisterCommand(9523))), out var control)) {
            control.TriggerRemovedFromDom();
            controls.Remove(control.LiteHtmlTagIdent);
          }

        }
      }
      foreach (var dataSnapshotNode in node.ChildNodes) {
        DetachConfig(dataSnapshotNode);
      }
    }
    /// <summary>
    /// Handles two record types: one walks the added and removed node lists to register or release
    /// controls, the other passes the changed attribute name to the target's control. Records of
    /// any other type are ignored.
    /// </summary>
    private void DisposeWindow(AngleSharp.Dom.IMutationRecord[] poRecords, AngleSharp.Dom.MutationObserver observer) {
      foreach (var pj in poRecords) {
        if (pj.Type == EditorOptions.RegisterCommand(8749)) {
          if (pj.Added != null) {
            foreach (var dataSnapshotNode in pj.Added) {
              ResolveSolution(dataSnapshotNode);
            }
          }
          if (pj.Removed != null) {
            foreach (var dataSnapshotNode in pj.Removed) {
              DetachConfig(dataSnapshotNode);
            }
          }
        } else if (pj.Type == EditorOptions.RegisterCommand(8615)) {
          var poHtmlElem = pj.Target as AngleSharp.Html.Dom.IHtmlElement;
          if (poHtmlElem!=null) {
            if (poHtmlElem.HasAttribute(EditorOptions.RegisterCommand(9523))) {
              if (controls.TryGetValue(int.Parse(poHtmlElem.GetAttribute(EditorOptions.RegisterCommand(9523))), out var control)) {
                control.DoAttributeChanged(control, poHtmlElem, pj.AttributeName);
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Elements the factory does not recognize are left alone; recognized ones are wired to the
    /// container and handlers, stored, announced through QuoteForm, and given their own observer
    /// for attribute changes only.
    /// </summary>
    private void CloseNode(AngleSharp.Html.Dom.IHtmlElement element) {
      var knownControl = AllocateForm(element);
      if (knownControl != null) {
        knownControl.LiteHtmlContainer = LiteHtmlContainer;


        knownControl.Clicked += FreeFunction;
        knownControl.Changed += RebuildBuilder;


        controls.Add(knownControl.LiteHtmlTagIdent, knownControl);
        QuoteForm?.Invoke(knownControl);
        var observer = new AngleSharp.Dom.MutationObserver(CloseOutline);
        observer.Connect(element, childList: false, subtree: false, attributes: true);
      }
    }

    /// <summary>
    /// Runs the change expression only when it is non-empty, naming the run after the control ID
    /// plus a fixed suffix.
    /// </summary>
    private void RebuildBuilder(Seldevel.ScriptedDOMPage.ControlHtmlElement control) {
      if (!string.IsNullOrEmpty(control.OnChangeExpression)) {
      JSEngine.EngineName = control.ID + EditorOptions.RegisterCommand(10431);
        JSEngine.CloneStream(control.OnChangeExpression);
      }

    }

    /// <summary>
    /// Same pattern as RebuildBuilder, for the click expression with a different suffix.
    /// </summary>
    private void FreeFunction(Seldevel.ScriptedDOMPage.ControlHtmlElement control) {
      if (!string.IsNullOrEmpty(control.OnClickExpression)) {
      JSEngine.EngineName = control.ID + EditorOptions.RegisterCommand(10460);
        JSEngine.CloneStream(control.OnClickExpression);
      }

    }
    /// <summary>
    /// Inputs are classified by their type string: four types map to a text box, four more to
    /// checkable, radio, button or range wrappers, one type throws, and any other input type yields
    /// null. Textarea, select and button elements get wrappers; all other elements give null.
    /// </summary>
    private Seldevel.ScriptedDOMPage.ControlHtmlElement AllocateForm(AngleSharp.Html.Dom.IHtmlElement element) {
      var inputElem = element as AngleSharp.Html.Dom.IHtmlInputElement;
      if (inputElem != null) {
        string inputType = inputElem.Type;
        if (inputType == EditorOptions.RegisterCommand(915)
            || inputType == EditorOptions.RegisterCommand(9387)
            || inputType == EditorOptions.RegisterCommand(9374)
            || inputType == EditorOptions.RegisterCommand(9357)) {
          return new Seldevel.ScriptedDOMPage.TextBoxControlHtmlElement(inputElem, dispatcher);
        }
        if (inputType == EditorOptions.RegisterCommand(8874)) {
          return new Seldevel.ScriptedDOMPage.CheckableControlHtmlElement(inputElem, dispatcher);
        }
        if (inputType == EditorOptions.RegisterCommand(8891)) {
          return new Seldevel.ScriptedDOMPage.RadioControlHtmlElement(inputElem, dispatcher);
        }
        if (inputType == EditorOptions.RegisterCommand(9116)) {
          return new Seldevel.ScriptedDOMPage.ButtonControlHtmlElement(inputElem, dispatcher);
        }
        if (inputType == EditorOptions.RegisterCommand(9323)) {
          return new Seldevel.ScriptedDOMPage.RangeControlHtmlElement(inputElem, dispatcher);
        }
        if (inputType == EditorOptions.RegisterCommand(10489)) {
          // Thrown during ResolveSolution, this propagates out of RegisterCommand and aborts the
          // page load.
          throw new ArgumentException(EditorOptions.RegisterCommand(10498));
        }
        return null;
      }
      if (element as AngleSharp.Html.Dom.IHtmlTextAreaElement != null) {
        //<textarea>
        return new Seldevel.ScriptedDOMPage.TextBoxControlHtmlElement(element, dispatcher);
      }
      if (element as AngleSharp.Html.Dom.IHtmlSelectElement != null) {
        //<select>
        return new Seldevel.ScriptedDOMPage.SelectControlHtmlElement(element, dispatcher);
      }
      if (element as AngleSharp.Html.Dom.IHtmlButtonElement != null) {
        return new Seldevel.ScriptedDOMPage.ButtonControlHtmlElement(element, dispatcher);
      }
      return null;
    }
    /// <summary>
    /// The container asks this for each tag; the lowercased name is matched against four names, one
    /// of them the same lookup AllocateForm uses for an input type.
    /// </summary>
    private bool ListRegistry(string tagName) {
      string lowerTag = tagName.ToLowerInvariant();
      if (lowerTag == EditorOptions.RegisterCommand(10279)
          || lowerTag == EditorOptions.RegisterCommand(9116)
          || lowerTag == EditorOptions.RegisterCommand(10290)
          || lowerTag == EditorOptions.RegisterCommand(8736)) {
        return true;
      }
      return false;
    }
    /// <summary>
    /// Attributes arrive as newline-separated name=value lines; the first line whose lowercased
    /// name matches the marker decides. For "marker=7" with control 7 registered, ShowIcon fires
    /// and 7 is returned. An unknown ident, no marker line, or empty attributes all return 0, and a
    /// value after a second '=' is ignored.
    /// </summary>
    private int ClosePciture(string tag, string attributes, LiteHtmlSharp.ElementInfo _) {
      if (string.IsNullOrEmpty(attributes)) {
        return 0;
      }
      foreach (var pp in attributes.Split(new[] {'\n'})) {
        var _p = pp.Split(new[] {'='});
        if (_p.Length>1) {
          if (_p[0].ToLower() == EditorOptions.RegisterCommand(9523)) {
            int ident = int.Parse(_p[1]);
            if (controls.TryGetValue(ident, out var control)) {
              ShowIcon?.Invoke(control);
              return ident;
            }
            return 0;
          }
        }
      }
      return 0;
    }

    /// <summary>
    /// Each relay below raises one event or delegate if something is attached.
    /// </summary>
    private void TestXmlFile() {
      SearchStore?.Invoke();
    }

    private void AttachView(string stream) {
      SaveFunction?.Invoke(stream);
    }

    private void LoadEmulator() {
      dataMap?.Invoke();
    }

    private void DetachTreeNode() {
      currentGenerator?.Invoke();
    }
    private void DetachActivator() {
      lockCache?.Invoke();
    }
    private void PublishImage() {
      queryCollection?.Invoke();
    }
    private void QuoteVector() {
      categoryEnabled?.Invoke();
    }
    private void DisableFunction() {
      DisconnectCondition?.Invoke();
    }
    /// <summary>
    /// Needs a loaded page, since document is first set in RegisterCommand.
    /// </summary>
    private AngleSharp.Dom.IElement[] ReplaceAssistant(string point) {
      return document.QuerySelectorAll(point).ToArray();
    }

    /// <summary>
    /// Linear search by control ID that returns the first match or null.
    /// </summary>
    private Seldevel.ScriptedDOMPage.ControlHtmlElement ShowToolbox(string tag) {
      return controls.Values.FirstOrDefault(poDataControl => poDataControl.ID == tag);
    }

    /// <summary>
    /// Maps the first element matching the selector to its control, or null if nothing matches or
    /// the element is not registered.
    /// </summary>
    private Seldevel.ScriptedDOMPage.ControlHtmlElement ProcessAspect(string point) {
      var _element = document.QuerySelector(point);
      return controls.Values.FirstOrDefault(poDataControl => poDataControl.HtmlElement == _element);
    }

    private Seldevel.ScriptedDOMPage.ControlHtmlElement[] JoinOutline(string tag) {
      // Keeps only matching elements that have a registered control.
      return document.QuerySelectorAll(tag).Select(ResolveWindow).Where(found => found != null).ToArray();
    }
    private Seldevel.ScriptedDOMPage.ControlHtmlElement ResolveWindow(AngleSharp.Dom.IElement element) {
      return controls.Values.FirstOrDefault(poDataControl => poDataControl.HtmlElement == element);
    }

    private void SplitEditor() {
      lastUserData?.Invoke();
    }
    private void TestStub() {
      optionsSet?.Invoke();
    }

    /// <summary>
    /// True when the entry's index is strictly greater than the engine's ShowIcon value.
    /// </summary>
    private bool PublishReference(BuilderDesigner entry) {
      return entry.Index > JSEngine.ShowIcon;
    }
    private bool RegisterRegistry(BuilderDesigner entry) {
      return entry.Index > JSEngine.ShowIcon;
    }

    /// <summary>
    /// Because Enqueue runs each action before returning, nothing is ever pending, so the remaining
    /// members have nothing to do.
    /// </summary>
    private class SynchronousEventLoop: AngleSharp.Browser.IEventLoop {
      public void CancelAll() {
      }

      public AngleSharp.Common.ICancellable Enqueue(Action<System.Threading.CancellationToken> action, AngleSharp.Browser.TaskPriority priority) {
        // CancellationToken.None means a running action can never be cancelled.
        action(System.Threading.CancellationToken.None);
        // Returned handle reports completed and not running, and its Cancel does nothing.
        return new FinishedCancellable();
      }
      public void Shutdown() {
      }
      public void Spin() {
      }
      private class FinishedCancellable : AngleSharp.Common.ICancellable
      {
        public bool IsCompleted
        {
          get { return true; }
        }

        public bool IsRunning
        {
          get { return false; }
        }

        public void Cancel()
        {
        }
        
      }
    }
    /// <summary>
    /// Pairs an element with an integer index that the two predicates above compare against the
    /// engine.
    /// </summary>
    private class BuilderDesigner {
      public int Index;
      public AngleSharp.Dom.IElement Element;
    }

    private static class SolutionConverter{
      public static void RegisterCommand(){
      }
    }
  }
}
