/*
 * Defines the settings model: classes whose public properties carry SettingAttribute defaults,
 * plus SettingsBase, which applies, saves and loads those properties by reflection. The
 * SettingsBase constructor runs before any derived constructor body and sets each [Setting]
 * property to the default chosen for the current ProductOS. Derived constructors such as
 * ServerSettings then replace null object properties with fresh instances. Serialize walks the
 * object tree and writes only values that differ from their defaults, calling the OnSerializing
 * and OnSerialized hooks around each SettingsBase object. The Deserialize methods read JSON
 * through Json.NET and then call Initialize, while DeserializeInto overwrites an existing object
 * without that call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Linq;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Settings.Server;
using System.Globalization;

namespace Seldevel.Settings
{
    /// <summary>
    /// The SettingsBase constructor gives LatencyLevelWarn 100 and LatencyLevelCritical 200, and
    /// gives Description null because its bare attribute carries no value; a warn level of 150 is
    /// later written to JSON, while 100 is left out.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Both)]
    public class SharedConfiguration : SettingsBase, ISharedSettings
    {
        public SharedConfiguration()
            :base()
        {
        }

        [Setting]
        public string Description { get; set; }
        [Setting(100, ProductOS.NotSpecified)]
        public int LatencyLevelWarn { get; set; }
        [Setting(200, ProductOS.NotSpecified)]
        public int LatencyLevelCritical { get; set; }
  }
  
    public class ClientConfiguration : BaseConfiguration
    {
        /// <summary>
        /// Builds its own SharedConfiguration, so a client made this way starts from the shared
        /// attribute defaults.
        /// </summary>
        public ClientConfiguration()
            : this(new SharedConfiguration())
        {
        }

        public ClientConfiguration(SharedConfiguration shared)
            :base()
        {
            // Keeps the given instance rather than a copy, so changes the caller makes to it are
            // seen through this inherited field.
            _shared = shared;
            // Created after _shared is assigned, so the new DisplaySettings is handed a
            // configuration whose shared settings are already in place.
            DisplaySettings = new DisplaySettings(this);
        }      

        [Setting]
        public DisplaySettings DisplaySettings { get; set; }
    }

    [Remoting.ConstructClass(Remoting.ConstructType.Server)]
    public class ServerConfiguration : BaseConfiguration
    {
        public ServerConfiguration()
        {
            // Engine and the shared settings start as fresh instances, so a new server
            // configuration has both to write into.
            Engine = new CollectorSettings(); 
            _shared = new SharedConfiguration(); 
        }
    
        [Setting]
        public CollectorSettings Engine { get; set; }           
        /// <summary>
        /// Overridden only to put a [Setting] attribute on Shared, so settings reflection treats it
        /// as a setting; reads and writes go straight to the base property.
        /// </summary>
        [Setting]
        public override ISharedSettings Shared { get => base.Shared; set => base.Shared = value;}
    }


    /// <summary>
    /// None of these four strings carries a SettingAttribute, so settings reflection writes none of
    /// them.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.Both)]
    public class MetaStuff  : IMetaStuff
    {
        public MetaStuff()
        {
        }

        public string Traits { get; set; }
        public string Reference { get; set; }
        public string Settings { get; set; }
        public string Template { get; set; }

    }

    public class ServerSettings: SettingsBase  
    {
        public ServerSettings():
            base()
        {
            // The SettingsBase constructor has already set these [Setting] properties to null,
            // since their attributes carry no default. Because that null stays the default,
            // Serialize writes each of these objects even when unchanged.
            Configurations = new List<ServerConfiguration>();
            WebServerSettings = new WebServerSettings() ;
            EmailSettings = new EmailSettings();
            AdHocSettings = new AdHocSettings();
            DynamicDnsSettings = new DynamicDnsSettings();
            CloudServerSettings = new CloudServerSettings();
            UpdateSettings = new UpdateSettings();
        }

        [Setting]
        public string DefaultConfigID { get; set; }
        [Setting]
        public string LastSquadGuid { get; set; }
        [Setting]
        public string SentinelSquadGuid { get; set; }
        [Setting(false, ProductOS.NotSpecified)]
        public bool DisableOpenLastSquad { get; set; }
        [Setting]
        public string DatabaseFolder { get; set; }

        [Setting]
        public List<ServerConfiguration> Configurations { get; set; }
        [Setting]
        public WebServerSettings WebServerSettings { get; set; }
        [Setting]
        public EmailSettings EmailSettings { get; set; }
        [Setting]
        public AdHocSettings AdHocSettings { get; set; }
        [Setting]
        public DynamicDnsSettings DynamicDnsSettings { get; set; }
        [Setting]
        public CloudServerSettings CloudServerSettings { get; set; }
        [Setting]
        public UpdateSettings UpdateSettings { get; set; }
        [Setting(DefaultValue = 1)]
        public int FlexStoragePeriod { get; set; }
        [Setting(DefaultValue =false)]
        public bool AutoPurge { get; set; }
        [Setting(DefaultValue = 1)]
        public int AutoPurgePeriod { get; set; }
        [Setting(DefaultValue = 12)]
        public int NumberOfPeriodsToKeep { get; set; }
        [Setting(DefaultValue = false)]
        public bool FlexMigrationEnabled { get; set; }
        [Setting(DefaultValue = "Notes, ")]
        public string CustomColumnNames { get; set; }

        /// <summary>
        /// Left empty, so loading ServerSettings through Deserialize adds no step after the JSON
        /// values are applied.
        /// </summary>
        public override void Initialize()
        {
        }
    }

    /// <summary>
    /// Adds no members. Since SettingsBase reflects over GetType(), it behaves like ServerSettings,
    /// yet CopyFrom's exact type check lets it copy only from another WindowsServerSettings.
    /// </summary>
    public class WindowsServerSettings : ServerSettings
    {
        public WindowsServerSettings() 
            : base() 
        {
        }
    }

    /// <summary>
    /// AllowMultiple lets one property carry several defaults, one per platform, chosen in
    /// GetPropertyDefault.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Property, AllowMultiple = true)]
    public class SettingAttribute : Attribute
    {
        /// <summary>
        /// DefaultValue is stored as given; the SettingsBase constructor converts it when its type
        /// differs from the property's.
        /// </summary>
        public SettingAttribute(object defaultValue, ProductOS platform = ProductOS.NotSpecified, bool canCopy = true)
        {
            DefaultValue = defaultValue;
            Platform = platform;
            CanCopy = canCopy;
        }

        /// <summary>
        /// Builds defaults for types that attribute arguments cannot hold as constants, parsing the
        /// string once when the attribute instance is created.
        /// </summary>
        public SettingAttribute(
            Type type
          , string defaultValue)
        {
            if (type == typeof(TimeSpan))
            {
                // The "g" format is the general TimeSpan form with days before a colon, as the
                // defaults are written, for example "0:00:05:00.0" for five minutes.
                DefaultValue = TimeSpan.ParseExact(defaultValue, "g", CultureInfo.InvariantCulture);
            }
            else if (type == typeof(DateTime))
            {
                // Invariant culture makes the parsed date independent of the machine's regional
                // settings.
                DefaultValue = DateTime.Parse(defaultValue, CultureInfo.InvariantCulture);
            }
            else if (type == typeof(List<string>))
            {
                // Splits on commas without trimming, so "a, b" gives "a" and " b".
                DefaultValue = new List<string>(defaultValue.Split(new[] { ',' }));
            }
            else
            {
                // Any other type keeps the raw string; the SettingsBase constructor then converts
                // it, so "5" for an int property becomes 5.
                DefaultValue = defaultValue;
            }
           
        }

        /// <summary>
        /// Leaves DefaultValue null and CanCopy true; named arguments such as DefaultValue = 12
        /// fill the fields afterwards.
        /// </summary>
        public SettingAttribute()
        {
        }

        /// <summary>
        /// CopyFrom skips a property when this is false.
        /// </summary>
        public bool CanCopy = true;
        public object DefaultValue;
        public ProductOS Platform;
    }

    public abstract partial class SettingsBase
    {
        /// <summary>
        /// Per-instance overrides filled by UpdatePropDefault; GetPropertyDefault checks them
        /// before any attribute, which also changes what LoadJObject treats as default for this
        /// object.
        /// </summary>
        private readonly Dictionary<PropertyInfo, object> _defaultOverrides = new Dictionary<PropertyInfo, object>();

        /// <summary>
        /// The override dictionary is still empty here, because only a derived class can call
        /// UpdatePropDefault after this constructor, so values come from the attributes alone.
        /// </summary>
        public SettingsBase()
        {
            // initialize defaults
            foreach (var prop in
                GetType().GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute))))
            {
                var val = GetPropertyDefault(prop);

                if (val != null)
                {
                    // Converts defaults such as an int attribute value for a long property;
                    // Convert.ChangeType throws when no conversion exists.
                    if (val.GetType() != prop.PropertyType)
                        val = Convert.ChangeType(val, prop.PropertyType);
                }

                // Null defaults are assigned as well.
                prop.SetValue(this, val);
            }
        }

        /// <summary>
        /// Returns the last NotSpecified default, unless a default for the current ProductOS is
        /// found first. If no attribute matches, it returns null. A default set through
        /// UpdatePropDefault takes precedence.
        /// </summary>
        private object GetPropertyDefault(PropertyInfo property)
        {
            object value=null;
            SettingAttribute attr;

            object overridden;
            if (_defaultOverrides.TryGetValue(property, out overridden))
                return overridden;

            foreach (var attrObj in property.GetCustomAttributes(typeof(SettingAttribute), false))
            {
                attr = (SettingAttribute)attrObj;

                // With [Setting(5)] and [Setting(10, P)] on one property, the result is 10 when
                // the product runs on P and 5 on any other platform.
                if (attr.Platform == ProductOS.NotSpecified)
                {
                    // set implicit default (only if an explicit match is not found)
                    value = attr.DefaultValue;
                }
                else if (attr.Platform == CoreLib.PageInvoker.ProductInfo.ProductOS)
                {
                    // set explicit default and stop looking
                    value = attr.DefaultValue;
                    // Stops so that a NotSpecified attribute later in the list cannot overwrite
                    // the platform match.
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Overrides the default of the named property for this instance. The named property must
        /// exist and carry a SettingAttribute, or
        /// pi or isa is null.
        /// </summary>
        protected void UpdatePropDefault(string propName, object defaultValue)
        {
            PropertyInfo pi = GetType().GetProperty(propName);
            SettingAttribute isa = pi.GetCustomAttribute<SettingAttribute>();
            isa.DefaultValue = defaultValue;
            // This changes which value LoadJObject treats as default and leaves out, but not the
            // property's current value.
            _defaultOverrides[pi] = defaultValue;
        }

        /// <summary>
        /// Called by each Deserialize overload after the JSON is read, but not by DeserializeInto.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// LoadJObject calls this on each SettingsBase object before reading its properties, and
        /// calls OnSerialized after.
        /// </summary>
        public virtual void OnSerializing() 
        {
        }

        public virtual void OnSerialized() 
        {
        }

        public string Serialize()
        {
            // The output holds only values that differ from their defaults, so an all-default
            // object gives {}.
            return JsonConvert.SerializeObject(SerializeAsJObject(), Formatting.Indented);
        }

        public JObject SerializeAsJObject()
        {
            var root = new JObject();

            LoadJObject(GetType(), this, root);

            return root;
        }

        private bool IsPrimitive(Type type)
        {
            // TimeSpan and DateTime count as primitive here although reflection's IsPrimitive is
            // false for them.
            return type.GetTypeInfo().IsPrimitive
              || type == typeof(decimal)
              || type == typeof(string)
              || type == typeof(TimeSpan)
              || type == typeof(DateTime)
              || type.GetTypeInfo().IsEnum;
        }

        private void LoadJObject(Type type, Object value, JObject parent)
        {
            if (value != null)
            {
                // The runtime type replaces the declared one, so a subclass instance held in a
                // base-typed property is written with the subclass's settings.
                type = value.GetType();
            }
            if (value != null)
            {
                if (value is SettingsBase)
                {
                    (value as SettingsBase).OnSerializing();
                }
            }
            foreach (var prop in
                type.GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute))))
            {
                // When the object being written is a SettingsBase, its own overrides apply. For
                // any other object, the root's GetPropertyDefault finds no override for a foreign
                // property and falls back to the attributes.
                var setting = (value as SettingsBase ?? this).GetPropertyDefault(prop);
                var value2 = prop.GetValue(value);

                // Object.Equals with a null default and a non-null value is false, so any non-null
                // object under a bare [Setting] is written.
                if (!Object.Equals(setting, value2))
                {
                    if (IsPrimitive(prop.PropertyType))
                    {
                        parent.Add(prop.Name, new JValue(value2));
                    }
                    else if (value2 is JToken)
                    {
                        // The clone keeps later edits to the output tree from reaching the token
                        // held by the setting.
                        parent.Add(prop.Name, ((JToken)value2).DeepClone());
                    }
                    else if (IsList(prop.PropertyType, value2))
                    {
                        var list = new JArray();
                        foreach (var item in (value2 as System.Collections.IEnumerable))
                        {
                            Object val = item;

                            if (IsPrimitive(item.GetType()))
                            {
                                list.Add(new JValue(val));
                                continue;
                            }
                            JObject node = new JObject();
                            // Each non-primitive list item becomes its own JSON object, built from the item's
                            // [Setting] properties only.
                            LoadJObject(item.GetType(), val, node);

                            list.Add(node);
                        }
                        parent.Add(prop.Name, list);
                    }
                    else if (value2 is System.Collections.BitArray)
                    {
                        parent.Add(prop.Name, ((System.Collections.BitArray)value2).ToJObject());
                    }
                    else if (value2 is TimeSpan)
                    {
                        // Reached only when the value is a TimeSpan but the declared type is not,
                        // since a TimeSpan-typed property already took the primitive branch.
                        JObject jo = JObject.FromObject(value2);
                        parent.Add(prop.Name, jo); 
                    }
                    else
                    {
                        // The nested object is compared against its own defaults, so it can come
                        // out as {} when all its settings hold defaults.
                        JObject node = new JObject();
                        LoadJObject(prop.PropertyType, value2, node);

                        parent.Add(prop.Name, node);
                    }
                     
                }

            }
            if (value != null)
            {
                if (value is SettingsBase)
                {
                    (value as SettingsBase).OnSerialized();
                }
            }
        }

        public virtual void CopyFrom(SettingsBase copyFrom)
        {
            // Types must match exactly, so a WindowsServerSettings and a plain ServerSettings
            // cannot copy into each other.
            if (copyFrom.GetType() != GetType())
                throw new Exception(StringResources.Instance().settings_incompat_copycfg);

            foreach (var prop in
                GetType().GetProperties().Where(prop => prop.IsDefined(typeof(SettingAttribute))))
            {
                // Only the first SettingAttribute returned is checked, so on a property with
                // several platform attributes that one decides.
                if (((SettingAttribute)prop.GetCustomAttributes(typeof(SettingAttribute), false).FirstOrDefault<object>()).CanCopy)
                    prop.SetValue(this, prop.GetValue(copyFrom));

            }
        }

        public static T Deserialize<T>(string json) where T : SettingsBase
        {
            // For types with a public parameterless constructor, as all settings classes shown
            // here have, construction sets the attribute defaults first. JSON keys then overwrite
            // them, so keys that Serialize left out keep their defaults.
            var settings = JsonConvert.DeserializeObject<T>(json);

            settings.Initialize();

            return settings;
        }

        public static T Deserialize<T>(JObject json) where T : SettingsBase
        {
            var settings = json.ToObject<T>();

            settings.Initialize();

            return settings;
        }

        public static Object Deserialize(JObject json, Type type) 
        {
            // type must derive from SettingsBase; otherwise the as-cast yields null and the
            // Initialize call throws.
            var settings = json.ToObject(type);

            (settings as SettingsBase).Initialize();

            return settings;            
        }

        public static Object Deserialize(string json, Type type)
        {
            // Same rule as the JObject overload: type must derive from SettingsBase.
            var settings = JsonConvert.DeserializeObject(json, type);

            (settings as SettingsBase).Initialize();

            return settings;
        }

        /// <summary>
        /// Overwrites only the keys present in json and does not call Initialize; a list in json
        /// replaces the object's list rather than adding to it.
        /// </summary>
        public static void DeserializeInto(string json, Object intoObject)
        {
            // With Replace, a nested object named in json gets a fresh instance, so its members
            // missing from json take constructor defaults instead of keeping current values.
            JsonConvert.PopulateObject(json, intoObject, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    /// <summary>
    /// Internal exception with the standard message and inner-exception constructors.
    /// </summary>
    class SettingsNotFoundException : Exception
    {

        public SettingsNotFoundException() { }
        public SettingsNotFoundException(string message) : base(message) { }
        public SettingsNotFoundException(string message, Exception inner) : base(message, inner) { }

    }

    /// <summary>
    /// Plain holder with public fields and no [Setting] attributes, so settings serialization does
    /// not cover it.
    /// </summary>
    public class LayoutInfo
    {
        public LayoutInfo()
        {
        }

        public string Traits;
        public string Template;
    }

    /// <summary>
    /// Passes the message unchanged; the separate types let callers catch configuration and license
    /// failures apart.
    /// </summary>
    public class CloudConnectConfigException : CloudConnectException
    {
        public CloudConnectConfigException(string message)
          : base(message)
        {
        }
    }

    public class CloudConnectLicenseException : CloudConnectException
    {
        public CloudConnectLicenseException(string message)
          : base(message)
        {
        }
    }
}
