using AngleSharp.Dom;
using AngleSharp.Dom.Events;
using AngleSharp.Html.Dom;
using CoreLib;
using System;
using System.Globalization;
using System.Threading;

namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Base of the wrappers around a form element of a scripted page. The constructor gives the
    /// element a page-wide number in the RegisterCommand(9523) attribute, by which the page finds
    /// the control again, and watches the element and everything below it: each DOM mutation and
    /// each click is handled through invokeOnUIThread when one is given, otherwise on the caller's
    /// thread.
    /// </summary>
    public abstract class ControlHtmlElement
    {
        private static int lastTagIdent;

        private readonly RegistryType invokeOnUIThread;

        private readonly MutationObserver observer;

        public event Action<ControlHtmlElement> Changed;

        public event Action<ControlHtmlElement> Clicked;

        public event Action<ControlHtmlElement> RemovedFromDom;

        public event Action<ControlHtmlElement, IHtmlElement, string> AttributeChanged;

        public event Action<ControlHtmlElement, ControlElementPosition> PositionChanged;

        public event Action<ControlHtmlElement, ControlElementSize> SizeChanged;

        protected ControlHtmlElement(IHtmlElement htmlElement, RegistryType invokeOnUIThread)
        {
            HtmlElement = htmlElement;
            this.invokeOnUIThread = invokeOnUIThread;
            LiteHtmlTagIdent = Interlocked.Increment(ref lastTagIdent);
            htmlElement.SetAttribute(EditorOptions.RegisterCommand(9523), LiteHtmlTagIdent.ToString(CultureInfo.InvariantCulture));
            htmlElement.AddEventListener(EventNames.Click, OnClick);
            observer = new MutationObserver(OnMutations);
            observer.Connect(htmlElement, childList: true, subtree: true, attributes: true, characterData: true);
        }

        public IHtmlElement HtmlElement { get; }

        /// <summary>
        /// The page-wide number written to the element; the page keys its controls by it.
        /// </summary>
        public int LiteHtmlTagIdent { get; }

        public string ID => HtmlElement.Id;

        public abstract string Type { get; }

        /// <summary>
        /// Script the page runs after Changed, and script it runs after Clicked; null or empty runs
        /// nothing.
        /// </summary>
        public string OnChangeExpression { get; set; }

        public string OnClickExpression { get; set; }

        /// <summary>
        /// The renderer of the page holding the element, set by the page; the control only keeps it.
        /// </summary>
        public object LiteHtmlContainer { get; set; }

        /// <summary>
        /// Rendered place and size of the element; null until the page sets them with SetRect.
        /// </summary>
        public ControlElementPosition Position { get; private set; }

        public ControlElementSize Size { get; private set; }

        /// <summary>
        /// Stores the rendered box; PositionChanged and SizeChanged fire only for a part that differs.
        /// </summary>
        public void SetRect(double x, double y, double width, double height)
        {
            var position = new ControlElementPosition(x, y);
            if (Position != position)
            {
                Position = position;
                PositionChanged?.Invoke(this, position);
            }
            var size = new ControlElementSize(width, height);
            if (Size != size)
            {
                Size = size;
                SizeChanged?.Invoke(this, size);
            }
        }

        /// <summary>
        /// Called by the page for an attribute change it observed on the element; raises
        /// AttributeChanged with the same arguments.
        /// </summary>
        public void DoAttributeChanged(ControlHtmlElement control, IHtmlElement element, string attributeName)
        {
            AttributeChanged?.Invoke(control, element, attributeName);
        }

        /// <summary>
        /// Called by the page when the element has left its document: stops watching the element and
        /// raises RemovedFromDom.
        /// </summary>
        public void TriggerRemovedFromDom()
        {
            observer.Disconnect();
            HtmlElement.RemoveEventListener(EventNames.Click, OnClick);
            RemovedFromDom?.Invoke(this);
        }

        /// <summary>
        /// One mutation of the element or below it. The base class does nothing with it.
        /// </summary>
        protected virtual void ProcessMutation(IMutationRecord record)
        {
        }

        protected void RaiseChanged()
        {
            Changed?.Invoke(this);
        }

        private void OnMutations(IMutationRecord[] records, MutationObserver source)
        {
            OnUIThread(() =>
            {
                foreach (var record in records)
                {
                    ProcessMutation(record);
                }
            });
        }

        private void OnClick(object sender, Event ev)
        {
            OnUIThread(() => Clicked?.Invoke(this));
        }

        private void OnUIThread(Action action)
        {
            if (invokeOnUIThread == null)
            {
                action();
            }
            else
            {
                invokeOnUIThread(action);
            }
        }
    }
}
