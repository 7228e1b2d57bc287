/*
 * Models a tree of traits read from XML or JSON, each with a setting path, display text, children
 * and attribute values. The indexer searches the subtree depth-first, first by setting and then by
 * name, and throws MissingSettingException when both fail. Attribute values come from a local map
 * or, failing that, from the JAttributes JSON object. GetAttribute<T> parses string values into
 * float, int, bool, DateTime or TimeSpan and writes the parsed value back to the map, so later
 * reads skip the parsing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Xml.Serialization;

namespace MetaUI
{
    /// <summary>
    /// Thrown by the Trait indexer when neither a setting nor a name matches.
    /// </summary>
    public class MissingSettingException : Exception
    {

        public MissingSettingException() { }
        public MissingSettingException(string message) : base(message) { }
        public MissingSettingException(string message, Exception inner) : base(message, inner) { }
    }
    public class Trait
    {

        [XmlAttribute("Type")]
        public string Type;
        /// <summary>
        /// Cache for SettingName, filled on the first read and never reset, so a later change to
        /// SettingPath is not reflected.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        private string _settingName;
        /// <summary>
        /// Dotted path whose last segment is the setting name.
        /// </summary>
        [JsonProperty(PropertyName = "Setting")]
        [XmlAttribute("Setting")]
        public string SettingPath;
        [XmlAttribute("Label")]
        [DefaultValue(null)]
        public string Label;
        private ExpandoObject _extras;
        [XmlAttribute("Hint")]
        [DefaultValue(null)]
        public string Hint;
        [XmlAttribute("Validation")]
        public string Validation;
        [DefaultValue(null)]
        [XmlIgnore]
        public ExpandoObject Attributes;
        /// <summary>
        /// Holds values from SetAttribute and the parsed values GetAttribute&lt;T&gt; caches; it is
        /// checked before JAttributes.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        private Dictionary<string, object> _attrMap = new Dictionary<string, object>();
        /// <summary>
        /// Set by AddChild; serializing it would loop back through Children.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public Trait Parent;
        [XmlIgnore]
        [JsonIgnore]
        public TraitTree Tree;
        /// <summary>
        /// Fallback source for attributes not found in the map.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public JObject JAttributes;

        [XmlIgnore]
        [JsonIgnore]
        public MetaSetting Setting;



        public Trait() { }

        /// <summary>
        /// Stays null until AddChild or deserialization fills it; both searches skip a null list.
        /// </summary>
        [JsonProperty(PropertyName = "Trait")]
        [XmlElement("Trait")]
        public List<Trait> Children { get; set; }


        [DefaultValue(null)]
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlIgnore]
        public ExpandoObject Extras { get { return _extras; } set { _extras = value; } }




        public string Content { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        public string SettingName
        {
            get
            {
                if (_settingName == null)
                {
                    if (String.IsNullOrEmpty(SettingPath))
                    {
                        _settingName = String.Empty;
                    }
                    else
                    {
                        int lp = SettingPath.LastIndexOf('.');
                        if (lp >= 0)
                        {
                            _settingName = SettingPath.Substring(lp + 1);
                        }
                        else
                        {
                            _settingName = SettingPath;
                        }
                    }
                }

                return _settingName;
            }
        }

        /// <summary>
        /// A setting match anywhere in the subtree wins over a name match, even one on a shallower
        /// trait.
        /// </summary>
        public Trait this[string setting]
        {
            get
            {
                Trait trait = GetBySetting(setting);
                if (trait == null)
                {
                    trait = GetByName(setting);
                }

                if (trait == null)
                {
                    throw new MissingSettingException("No such Setting or Name in Trait: " + setting);
                }

                return trait;
            }
        }

        /// <summary>
        /// Pre-order search: this trait is checked before its children, and the first match in
        /// child order is returned, or null if none. Traits without a SettingPath are skipped, but
        /// their children are still searched.
        /// </summary>
        public Trait GetBySetting(string path)
        {
            // EndsWith is case-sensitive and ordinal-culture, unlike the other two checks, and only
            // matches whole segments, so "Window.Width" matches "Width" but not "dth".
            if (SettingPath != null && (SettingPath.Equals(path, StringComparison.OrdinalIgnoreCase) || SettingName.Equals(path, StringComparison.OrdinalIgnoreCase) || SettingPath.EndsWith("." + path)))
            {
                return this;
            }

            if (Children != null)
            {
                foreach (Trait kid in Children)
                {
                    Trait match = kid.GetBySetting(path);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same pre-order search on Name, ignoring case; String.Equals treats two nulls as equal,
        /// so a null name matches the first trait whose Name is null.
        /// </summary>
        public Trait GetByName(string name)
        {
            if (String.Equals(Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }

            if (Children != null)
            {
                foreach (Trait kid in Children)
                {
                    Trait match = kid.GetByName(name);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A child added twice is listed once, but its Parent is set every time; it is not removed
        /// from any previous parent's list.
        /// </summary>
        public void AddChild(Trait child)
        {
            if (Children == null)
            {
                Children = new List<Trait>();
            }

            if (!Children.Contains(child))
            {
                Children.Add(child);
            }

            child.Parent = this;
        }

        /// <summary>
        /// Empty when both Name and Label are null or empty; otherwise each present part is added
        /// through FileLoader.RegisterCommand in bracketed form.
        /// </summary>
        public virtual string GetDisplayName()
        {
            string displayName = "";
            if (!String.IsNullOrEmpty(Name))
            {
                displayName = CoreLib.FileLoader.RegisterCommand(displayName, "[Name=", Name, "]");
            }

            if (!String.IsNullOrEmpty(Label))
            {
                displayName = CoreLib.FileLoader.RegisterCommand(displayName, "[Label=", Label, "]");
            }

            return displayName;
        }

        /// <summary>
        /// Goes through the virtual method so that subclass overrides also apply here.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }

        /// <summary>
        /// Stores the value under the exact name, replacing any earlier one; JAttributes is left
        /// unchanged.
        /// </summary>
        public virtual void SetAttribute(string name, object value)
        {
            _attrMap[name] = value;
        }


        /// <summary>
        /// Returns null when the name is in neither the map nor JAttributes.
        /// </summary>
        public virtual object GetAttribute(string name)
        {
            return GetAttribute<object>(name);
        }
        /// <summary>
        /// Gets typed values from the attributes, converting numeric, boolean, date and time span strings
        /// to the requested type as needed. The converted value is cached.
        /// </summary>
        public T GetAttribute<T>(string name)
        {
            // Keys are looked up as given, then upper-cased; SetAttribute stores names as given.
            object value = null;

            // The upper-case retry finds only keys stored in upper case, e.g. after
            // SetAttribute("WIDTH", 5), GetAttribute("width") finds 5.
            if (!_attrMap.TryGetValue(name, out value) && !_attrMap.TryGetValue(name.ToUpper(), out value))
            {
                if (JAttributes != null)
                {
                    // The JSON value is found ignoring case and converted straight to T; a failed
                    // conversion throws from JAttributes.
                    JToken token = JAttributes.GetValue(name, StringComparison.OrdinalIgnoreCase);
                    value = token == null ? default(T) : token.Value<T>();
                }
            }

            // A missing attribute yields default(T), e.g. 0 for int, rather than an exception.
            if (value == null)
            {
                return default(T);
            }

            if (CoreLib.PartitionScope.RegisterCommand(typeof(T), value.GetType()))
            {
                Type t = typeof(T);

                // Only string values are parsed; the first branch whose type test passes is used,
                // and a failed parse leaves the string for Convert.ChangeType below.
                if (value.GetType() == typeof(String))
                {
                    if (CoreLib.SymbolResolver.RegisterCommand(t, typeof(float)))
                    {
                        float d;
                        // float.TryParse uses the current culture, while the fallback conversion
                        // below uses the invariant culture.
                        if (float.TryParse(value.ToString(), out d))
                        {
                            value = d;
                            // Cached under the name as passed, so the next read hits the first
                            // lookup even if this one found the upper-case key.
                            SetAttribute(name, d);
                        }
                    }
                    else if (CoreLib.SymbolResolver.RegisterCommand(t, typeof(int)))
                    {
                        int l;
                        if (int.TryParse(value.ToString(), out l))
                        {
                            value = l;
                            SetAttribute(name, l);
                        }
                    }
                    else if (CoreLib.SymbolResolver.RegisterCommand(t, typeof(bool)))
                    {
                        bool b;
                        if (bool.TryParse(value.ToString(), out b))
                        {
                            value = b;
                            SetAttribute(name, b);
                        }
                    }
                    else if (CoreLib.SymbolResolver.RegisterCommand(t, typeof(DateTime)))
                    {
                        DateTime utc;
                        if (DateTime.TryParse(value.ToString(), out utc))
                        {
                            value = utc;
                            SetAttribute(name, utc);
                        }
                    }
                    else if (CoreLib.SymbolResolver.RegisterCommand(t, typeof(TimeSpan)))
                    {
                        TimeSpan ts;
                        if (TimeSpan.TryParse(value.ToString(), out ts))
                        {
                            value = ts;
                            SetAttribute(name, ts);
                        }
                    }
                }
            }//if not the value we want, attemp to convert it

            // Other types are converted here; text that does not convert throws, as a failed
            // conversion of a JSON value does.
            return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

   



    }
}
