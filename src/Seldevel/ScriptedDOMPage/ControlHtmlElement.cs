/*
 * Wraps AngleSharp form elements (select lists, checkbox and radio inputs, buttons, range inputs,
 * and text inputs or textareas) as ControlHtmlElement subclasses that keep their state in DOM
 * attributes or text content. Each constructor checks the element's interface and, where tested,
 * its input type, and throws ArgumentException on a mismatch. Property setters compare with the
 * current value before writing to the DOM, then raise the class's typed events and, in several
 * classes, RaiseChanged. Each ProcessMutation override calls the base first, then tests the
 * record's type and attribute name with DomainLayout.RegisterCommand and raises the same events
 * for matching records. The select wrapper caches its last option list and selected index so that
 * its events report only actual differences.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp;
using AngleSharp.Html;
using CoreLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Seldevel.ScriptedDOMPage
{
    /// <summary>
    /// Select-list wrapper: selection and editability are stored as attributes on the option and
    /// select elements, and CheckOptionsChanged compares a fresh snapshot with the cached one.
    /// </summary>
    public class SelectControlHtmlElement : ControlHtmlElement
    {
        public SelectControlHtmlElement(IHtmlElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            // The base constructor runs first, so the interface check happens after the element
            // has already been passed to it.
            if ((htmlElement as IHtmlSelectElement) == null)
            {
                throw new ArgumentException(EditorOptions.RegisterCommand(8768));
            }
        }

        /// <summary>
        /// Hides the base property with a cast to the select interface, which the constructor has
        /// checked.
        /// </summary>
        public IHtmlSelectElement HtmlElement { get => (IHtmlSelectElement)base.HtmlElement; }

        /// <summary>
        /// Starts at Int32.MaxValue, which SelectedOptionIndex can never return because FindIndex
        /// yields -1 up to Count-1. The first CheckOptionsChanged therefore always raises
        /// SelectedIndexChanged; for example, -1 for a list with nothing selected still differs.
        /// </summary>
        private int _lastSelectedIndexChange = Int32.MaxValue;
        /// <summary>
        /// Options seen at the last reported change; CheckOptionsChanged compares against this and
        /// replaces it only when a difference is found.
        /// </summary>
        private List<SelectOption> _lastOptions = new List<SelectOption>();
        /// <summary>
        /// Set while the SelectedOptionIndex setter marks the options, so its own mutations are
        /// not reported a second time.
        /// </summary>
        private bool _settingIndex;

        public event Action<SelectControlHtmlElement> OptionsChanged;

        public event Action<SelectControlHtmlElement> SelectedIndexChanged;

        public event Action<SelectControlHtmlElement, string> TextChanged;

        /// <summary>
        /// Builds a new snapshot on each call by converting every option through
        /// SelectOption.FromElement, in DOM order; an empty select gives an empty list.
        /// </summary>
        public List<SelectOption> GetOptions()
        {
            List<SelectOption> options = new List<SelectOption>();
            foreach (IHtmlOptionElement option in HtmlElement.Options)
            {
                options.Add(SelectOption.FromElement(option));
            }

            return options;
        }

        public int OptionCount => HtmlElement.Options.Length;

        /// <summary>
        /// Presence of the RegisterCommand(8719) attribute is the whole flag; its value is ignored
        /// when read.
        /// </summary>
        public bool IsEditable
        {
            get => HtmlElement.HasAttribute(EditorOptions.RegisterCommand(8719));
            // The setter writes only when the state differs. It raises no event itself; a
            // resulting mutation reaches the third branch of ProcessMutation.
            set
            {
                if (IsEditable != value)
                {
                    if (value)
                    {
                        HtmlElement.SetAttribute(EditorOptions.RegisterCommand(8719), EditorOptions.RegisterCommand(8719)); // value if yes
                    }
                    else
                    {
                        HtmlElement.RemoveAttribute(EditorOptions.RegisterCommand(8719));
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a callback typed on the base class. Each call adds a new wrapping lambda, so
        /// calling this twice invokes the callback twice per change.
        /// </summary>
        public void SubscribeSelectedIndexChange(System.Action<ControlHtmlElement> callback)
        {
            SelectedIndexChanged += (c) => callback(c);
        }

        /// <summary>
        /// Checks the option list first (count, then AreSame pairwise), then the selected index.
        /// RaiseChanged is called once if either differs. Because both caches are updated on a
        /// change, a second call with no new mutation raises nothing.
        /// </summary>
        private void CheckOptionsChanged()
        {
            List<SelectOption> newOptions = GetOptions();

            bool changed = false;

            // A count change alone proves a difference, and the pairwise loop below needs equal
            // lengths to index both lists.
            if (newOptions.Count != _lastOptions.Count)
            {
                changed = true;
            }
            else
            {
                for (int i = 0; i < newOptions.Count; i++)
                {
                    if (!newOptions[i].AreSame(_lastOptions[i]))
                    {
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                _lastOptions = newOptions;
                OptionsChanged?.Invoke(this);
            }

            // Compared after the options update, so a change that both adds options and moves the
            // selection raises OptionsChanged before SelectedIndexChanged.
            int newSelectedIndex = SelectedOptionIndex;
            if (_lastSelectedIndexChange != newSelectedIndex)
            {
                _lastSelectedIndexChange = newSelectedIndex;
                SelectedIndexChanged?.Invoke(this);
                changed = true;
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        /// <summary>
        /// Value of the first option carrying the RegisterCommand(8691) attribute, or null when no
        /// option has it.
        /// </summary>
        public string SelectionOptionValue => HtmlElement.Options.FirstOrDefault(o => o.HasAttribute(EditorOptions.RegisterCommand(8691)))?.Value;

        public string Text
        {
            get
            {
                // A null here can only come from the base property returning null, which the cast
                // passes through; the getter then reports an empty string.
                if (HtmlElement == null)
                {
                    return "";
                }
                return HtmlElement.GetAttribute(EditorOptions.RegisterCommand(8708));
            }
            set
            {
                // TextChanged and RaiseChanged fire even when HtmlElement is null and nothing was
                // written.
                if (Text != value)
                {
                    if (HtmlElement != null)
                    {
                        HtmlElement.SetAttribute(EditorOptions.RegisterCommand(8708), value);
                    }
                    TextChanged?.Invoke(this, value);
                    RaiseChanged();
                }
            }
        }

        public int SelectedOptionIndex
        {
            // Index of the first option with the RegisterCommand(8691) attribute, or -1 if none.
            // For example, options [a, b*, c*] give 1.
            get => HtmlElement.Options.ToList().FindIndex(o => o.HasAttribute(EditorOptions.RegisterCommand(8691)));
            set
            {
                // Writing -1 or an index past the end matches no i in the loop, so it clears the
                // attribute from every option.
                if (SelectedOptionIndex != value)
                {
                    _settingIndex = true;
                    // Sets the attribute on option value and removes it from all others. For
                    // example, with 3 options and value 1: option 1 is marked, and options 0 and 2
                    // are cleared.
                    for (int i = 0; i < HtmlElement.Options.Count(); i++)
                    {
                        if (i == value)
                        {
                            HtmlElement.Options.ElementAt(i).SetAttribute(EditorOptions.RegisterCommand(8691), EditorOptions.RegisterCommand(8691));
                        }
                        else
                        {
                            HtmlElement.Options.ElementAt(i).RemoveAttribute(EditorOptions.RegisterCommand(8691));
                        }
                    }
                    _settingIndex = false;
                    // Read back rather than copied from value, so an out-of-range value is cached
                    // as the -1 the getter now returns. This keeps a later CheckOptionsChanged
                    // from reporting the same change again.
                    _lastSelectedIndexChange = SelectedOptionIndex;
                    SelectedIndexChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(8736);

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            // Mutations of the RegisterCommand(8691) attribute, matched without regard to case,
            // run the options check and return before the checks below.
            if (DomainLayout.RegisterCommand(record.AttributeName?.ToLower(), EditorOptions.RegisterCommand(8691)))
            {
                if (!_settingIndex)
                    this.CheckOptionsChanged();
                return;
            }

            // A record may pass both this test and the one below, running CheckOptionsChanged
            // twice; the second run finds the caches current and raises nothing.
            if (DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(8749)) ||
                DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(8691)) ||
                DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(8598)))
            {
                this.CheckOptionsChanged();
            }

            if (DomainLayout.RegisterCommand(record.AttributeName?.ToLower(), EditorOptions.RegisterCommand(8719)))
            {
                this.CheckOptionsChanged();
            }
        }
    }

    /// <summary>
    /// Wraps an input accepted as checkable; the checked state is the presence of the
    /// RegisterCommand(8859) attribute.
    /// </summary>
    public class CheckableControlHtmlElement : ControlHtmlElement
    {
        public event Action<CheckableControlHtmlElement> IsCheckedStateChanged;

        public CheckableControlHtmlElement(IHtmlInputElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            // The type must be non-null and equal to one of two strings; RadioControlHtmlElement
            // narrows this to the second one.
            if (htmlElement.Type == null || !((htmlElement.Type == EditorOptions.RegisterCommand(8874) || htmlElement.Type == EditorOptions.RegisterCommand(8891))))
                throw new ArgumentException(EditorOptions.RegisterCommand(8902));
        }

        public IHtmlInputElement HtmlElement => (IHtmlInputElement)base.HtmlElement;

        public bool IsChecked
        {
            get => HtmlElement.HasAttribute(EditorOptions.RegisterCommand(8859));
            set
            {
                if (IsChecked != value)
                {
                    if (value)
                    {
                        // Writes the attribute name as its own value, matching how IsEditable and
                        // the option marker are written.
                        HtmlElement.SetAttribute(EditorOptions.RegisterCommand(8859), EditorOptions.RegisterCommand(8859));
                    }
                    else
                    {
                        HtmlElement.RemoveAttribute(EditorOptions.RegisterCommand(8859));
                    }
                    // The setter raises the event directly; ProcessMutation also raises it when an
                    // attribute record for RegisterCommand(8859) arrives.
                    IsCheckedStateChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(8874);

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            if (DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(8615)))
            {
                // The null check on AttributeName comes before the comparison, so records that
                // carry no attribute name are skipped.
                if (record.AttributeName != null && DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(8859)))
                {
                    IsCheckedStateChanged?.Invoke(this);
                    RaiseChanged();
                }
            }
        }
    }

    /// <summary>
    /// Radio input: it must pass the checkable constructor's test and must also have the
    /// RegisterCommand(8891) type.
    /// </summary>
    public class RadioControlHtmlElement : CheckableControlHtmlElement
    {
        public RadioControlHtmlElement(IHtmlInputElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            if (htmlElement.Type != EditorOptions.RegisterCommand(8891))
                throw new ArgumentException(EditorOptions.RegisterCommand(9021));
        }

        public IHtmlInputElement HtmlElement => (IHtmlInputElement)base.HtmlElement;

        /// <summary>
        /// Reads and writes the element's Name property. No event is raised, and an equal value
        /// leaves the element untouched.
        /// </summary>
        public string GroupName
        {
            get => HtmlElement.Name;
            set
            {
                if (GroupName != value)
                {
                    HtmlElement.Name = value;
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(8891);
    }

    /// <summary>
    /// Button wrapper that accepts either a button element or an input whose type is
    /// RegisterCommand(9116); any other element throws.
    /// </summary>
    public class ButtonControlHtmlElement : ControlHtmlElement
    {
        public ButtonControlHtmlElement(IHtmlElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            IHtmlInputElement inputElement = htmlElement as IHtmlInputElement;
            // A button element passes with any attribute, while an input must have the
            // RegisterCommand(9116) type.
            if ((inputElement == null && (htmlElement as IHtmlButtonElement) == null) || (inputElement != null && inputElement.Type != EditorOptions.RegisterCommand(9116)))
                throw new ArgumentException(EditorOptions.RegisterCommand(9156));
        }

        private IHtmlButtonElement AsButtonElement
        {
            get
            {
                return HtmlElement as IHtmlButtonElement;
            }
        }

        private IHtmlInputElement AsInputElement
        {
            get
            {
                return HtmlElement as IHtmlInputElement;
            }
        }

        public event System.Action<ControlHtmlElement, string> ValueChanged;

        /// <summary>
        /// Inputs keep the value in the RegisterCommand(8708) attribute. Button elements use that
        /// attribute when it is non-empty and fall back to their text content otherwise.
        /// </summary>
        public string Value
        {
            get
            {
                if (AsInputElement != null)
                {
                    return AsInputElement.GetAttribute(EditorOptions.RegisterCommand(8708));
                }
                else if (!string.IsNullOrEmpty(AsButtonElement.GetAttribute(EditorOptions.RegisterCommand(8708))))
                {
                    return AsButtonElement.GetAttribute(EditorOptions.RegisterCommand(8708));
                }
                return AsButtonElement.TextContent;
            }
            set
            {
                // The setter chooses its target with the same rules as the getter, so a button
                // whose attribute is empty has its text content replaced. It raises ValueChanged
                // but not RaiseChanged.
                if (Value != value)
                {
                    if (AsInputElement != null)
                    {
                        AsInputElement.SetAttribute(EditorOptions.RegisterCommand(8708), value);
                    }
                    else if (!string.IsNullOrEmpty(AsButtonElement.GetAttribute(EditorOptions.RegisterCommand(8708)))) 
                    {
                        AsButtonElement.SetAttribute(EditorOptions.RegisterCommand(8708), value);
                    }
                    else
                    {
                        AsButtonElement.TextContent = value;
                    }
                    ValueChanged?.Invoke(this, value);
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(9116);

        /// <summary>
        /// Only one of the two casts succeeds for an element the constructor accepted, so DoClick
        /// runs on that element only.
        /// </summary>
        public void Click()
        {
            AsInputElement?.DoClick();
            AsButtonElement?.DoClick();
        }

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            // An attribute record for RegisterCommand(8708) raises ValueChanged with the freshly
            // read Value and returns, which skips the record-type test below.
            if (DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(8615)))
            {
                if (DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(8708)))
                {
                    ValueChanged?.Invoke(this, Value);
                    return;
                }
            }

            if (DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(9129)))
            {
                ValueChanged?.Invoke(this, Value);
            }
        }
    }

    /// <summary>
    /// Range input wrapper with four numeric attributes. The change notifications are plain public
    /// delegate fields, so assigning one with = replaces any handler added before.
    /// </summary>
    public class RangeControlHtmlElement : ControlHtmlElement
    {
        public Action<RangeControlHtmlElement, float> MinChanged;
        public Action<RangeControlHtmlElement, float> MaxChanged;
        public Action<RangeControlHtmlElement, float> StepChanged;
        public Action<RangeControlHtmlElement, float> ValueChanged;

        public RangeControlHtmlElement(IHtmlInputElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
        }

        public IHtmlInputElement HtmlElement => (IHtmlInputElement)base.HtmlElement;

        /// <summary>
        /// Getters parse with the invariant culture, and setters write with it, so 0.5 round-trips
        /// as "0.5" whatever the thread culture. The getter throws if the attribute is absent or
        /// not a number.
        /// </summary>
        public float Min
        {
            get => float.Parse(HtmlElement.GetAttribute(EditorOptions.RegisterCommand(9300)), NumberStyles.Float, CultureInfo.InvariantCulture);
            set
            {
                // HasAttribute is tested first so that, on a missing attribute, short-circuiting
                // skips the Min getter and its parse. Otherwise the value is written only when it
                // differs exactly as a float.
                if (!HtmlElement.HasAttribute(EditorOptions.RegisterCommand(9300)) || Min != value)
                {
                    HtmlElement.SetAttribute(EditorOptions.RegisterCommand(9300), value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        public float Max
        {
            get => float.Parse(HtmlElement.GetAttribute(EditorOptions.RegisterCommand(9307)), NumberStyles.Float, CultureInfo.InvariantCulture);
            set
            {
                if (!HtmlElement.HasAttribute(EditorOptions.RegisterCommand(9307)) || Max != value)
                {
                    HtmlElement.SetAttribute(EditorOptions.RegisterCommand(9307), value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        public float Step
        {
            get => float.Parse(HtmlElement.GetAttribute(EditorOptions.RegisterCommand(9314)), NumberStyles.Float, CultureInfo.InvariantCulture);
            set
            {
                if (!HtmlElement.HasAttribute(EditorOptions.RegisterCommand(9314)) || Step != value)
                {
                    HtmlElement.SetAttribute(EditorOptions.RegisterCommand(9314), value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        public float Value
        {
            get => float.Parse(HtmlElement.GetAttribute(EditorOptions.RegisterCommand(8708)), NumberStyles.Float, CultureInfo.InvariantCulture);
            set
            {
                // As for Min, Max and Step: a missing attribute is written without being read. The
                // setter itself invokes no delegate; ValueChanged comes from ProcessMutation.
                if (!HtmlElement.HasAttribute(EditorOptions.RegisterCommand(8708)) || Value != value)
                {
                    HtmlElement.SetAttribute(EditorOptions.RegisterCommand(8708), value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(9323);

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            // Only attribute records are handled. The else-if chain maps each of the four
            // attribute names to its own delegate, passing the newly parsed value, so one record
            // raises at most one notification.
            if (DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(8615)))
            {
                string attributeName = record.AttributeName;
                if (attributeName != null)
                {
                    if (DomainLayout.RegisterCommand(attributeName, EditorOptions.RegisterCommand(9300)))
                    {
                        MinChanged?.Invoke(this, Min);
                    }
                    else if (DomainLayout.RegisterCommand(attributeName, EditorOptions.RegisterCommand(9307)))
                    {
                        MaxChanged?.Invoke(this, Max);
                    }
                    else if (DomainLayout.RegisterCommand(attributeName, EditorOptions.RegisterCommand(9314)))
                    {
                        StepChanged?.Invoke(this, Step);
                    }
                    else if (DomainLayout.RegisterCommand(attributeName, EditorOptions.RegisterCommand(8708)))
                    {
                        ValueChanged?.Invoke(this, Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Text control that wraps either an input of one of four accepted types or a textarea.
    /// </summary>
    public class TextBoxControlHtmlElement : ControlHtmlElement
    {
        public TextBoxControlHtmlElement(IHtmlElement htmlElement, RegistryType invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
        {
            // Checks the element through the inherited HtmlElement property: first that it is an
            // input or a textarea, then, for inputs, that the type is in the accepted set.
            if ((HtmlElement as IHtmlInputElement) == null && (HtmlElement as IHtmlTextAreaElement) == null)
            {
                throw new ArgumentException(EditorOptions.RegisterCommand(9398));
            }
            if ((HtmlElement as IHtmlInputElement) != null)
            {
                if (!(new string[] { EditorOptions.RegisterCommand(915), EditorOptions.RegisterCommand(9357), EditorOptions.RegisterCommand(9374), EditorOptions.RegisterCommand(9387) }).Contains((HtmlElement as IHtmlInputElement).Type))
                {
                    throw new ArgumentException(EditorOptions.RegisterCommand(9398));
                }
            }
        }

        public event System.Action<TextBoxControlHtmlElement, string> TextChanged;

        /// <summary>
        /// Inputs keep the text in the RegisterCommand(8708) attribute, and textareas in their text
        /// content.
        /// </summary>
        public string Text
        {
            get
            {
                if ((HtmlElement as IHtmlInputElement) != null)
                {
                    return HtmlElement.GetAttribute(EditorOptions.RegisterCommand(8708));
                }
                else
                {
                    return (HtmlElement as IHtmlTextAreaElement).TextContent;
                }
            }
            set
            {
                // Setting raises TextChanged and RaiseChanged itself. ProcessMutation raises them
                // again when it receives a matching record.
                if (Text != value)
                {
                    if ((HtmlElement as IHtmlInputElement) != null)
                    {
                        HtmlElement.SetAttribute(EditorOptions.RegisterCommand(8708), value);
                    }
                    else
                    {
                        (HtmlElement as IHtmlTextAreaElement).TextContent = value;
                    }
                    TextChanged?.Invoke(this, value);
                    RaiseChanged();
                }
            }
        }

        public string Placeholder
        {
            get => HtmlElement.GetAttribute(EditorOptions.RegisterCommand(9334));
            set
            {
                // Raises PlaceHolderChanged but not RaiseChanged, the same as the mutation path
                // below.
                if (Placeholder != value)
                {
                    HtmlElement.SetAttribute(EditorOptions.RegisterCommand(9334), value);
                    PlaceHolderChanged?.Invoke(this, value);
                }
            }
        }

        public override string Type => EditorOptions.RegisterCommand(915);

        /// <summary>
        /// Null for a textarea, since only inputs have a type here.
        /// </summary>
        public string InputType => (HtmlElement as IHtmlInputElement)?.Type;

        protected override void ProcessMutation(IMutationRecord record)
        {
            base.ProcessMutation(record);

            // A record passes when either its attribute name matches RegisterCommand(8708) or its
            // type matches RegisterCommand(8749). In both cases Text is reread, so a textarea's
            // text content changes are reported as well.
            if (DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(8708)) || DomainLayout.RegisterCommand(record.Type, EditorOptions.RegisterCommand(8749)))
            {
                TextChanged?.Invoke(this, this.Text);
                RaiseChanged();
                return;
            }
            else if (DomainLayout.RegisterCommand(record.AttributeName, EditorOptions.RegisterCommand(9334)))
            {
                PlaceHolderChanged?.Invoke(this, Placeholder);
                return;
            }
        }

        /// <summary>
        /// A public delegate field rather than an event; assigning it with = replaces earlier
        /// handlers. Both Placeholder and ProcessMutation invoke it.
        /// </summary>
        public Action<TextBoxControlHtmlElement, string> PlaceHolderChanged;
    }
}
