using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using CoreLib;

namespace Seldevel.Common
{
	/// <summary>
	/// Base for a group of settings held in public properties marked SerializableSetting. Derived
	/// types need a public parameterless constructor, since defaults, clones and deserialization
	/// all create fresh instances.
	/// </summary>
	public abstract class SerializableSettings
	{
		const string dateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

		public static T GetDefault<T>() => (T)Activator.CreateInstance(typeof(T));

		/// <summary>
		/// Reads attributes of all the settings's fields and assigns default values if any are declared.
		/// </summary>
		/// <param name="settingsGroupName">Name of the settings set. All settings with the same name are serialized/deserialized in the single JSON object.</param>
		public SerializableSettings(string settingsGroupName)
		{
			GroupName = settingsGroupName;
			var props = GetType().GetProperties();

			// Only marked properties take part. Unmarked properties are never defaulted, copied,
			// saved or loaded.
			foreach (var prop in props.Where(prop => prop.IsDefined(typeof(SerializableSetting))))
			{
				// Assign default value
				string defaultValue = prop.GetCustomAttribute<SerializableSetting>().DefaultValue;
				// A null DefaultValue leaves the property at its type's default. A declared
				// default goes through the same parser as stored values, so it must use the stored
				// format.
				if (defaultValue != null)
				{
					object deserializedValue = settingStringToObject(defaultValue, prop.PropertyType);
					prop.SetValue(this, deserializedValue);
				}
			}
		}

		public string GroupName { get; private set; }

		/// <summary>
		/// Creates a new groups of settings with the same group name and all fields set to the same value as the original one in this instance.
		/// </summary>
		public T Clone<T>()
		{
			var type = GetType();
			// Requires the exact runtime type, not a base type, so the properties read from this
			// instance all exist on the clone.
			if (typeof(T) != type)
				throw new Exception("Clone function could be applied only to derived classes of " + nameof(SerializableSettings) + ".");
			
			// The clone first gets its declared defaults from the constructor, then the marked
			// properties are overwritten. Reference values such as lists are shared with this
			// instance, not copied.
			var clone = Activator.CreateInstance<T>();

			// Copy properties
			foreach (var prop in type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting))))
				prop.SetValue(clone, prop.GetValue(this));
			
			return clone;
		}

		// All the type that are not represented in below dictionaries are handled with their built-it 'ToString' functions and constructors appropriately
		static Dictionary<Type, Func<object, string>> settingSerializers = new Dictionary<Type, Func<object, string>>()
		{
			{ typeof(int), (i) => ((int)i).ToString(CultureInfo.InvariantCulture) },
			{ typeof(long), (i) => ((long)i).ToString(CultureInfo.InvariantCulture) },
			{ typeof(float), (i) => ((float)i).ToString(CultureInfo.InvariantCulture) },
			{ typeof(double), (i) => ((double)i).ToString(CultureInfo.InvariantCulture) },
			{ typeof(byte), (i) => ((byte)i).ToString(CultureInfo.InvariantCulture) },
			{ typeof(TimeSpan), (i) => ((TimeSpan)i).ToString("c", CultureInfo.InvariantCulture) },
			{ typeof(DateTime), (i) => ((DateTime)i).ToUniversalTime().ToString(dateTimeFormat, CultureInfo.InvariantCulture) },
			{ typeof(List<string>), (i) => string.Join(",", (List<string>)i) }
		};
		/// <summary>
		/// Each entry here must read back the string its serializer writes. Numbers use the
		/// invariant culture, so "1.5" round-trips on any machine locale. A list is joined with
		/// commas, so an item that contains a comma splits into two on load.
		/// </summary>
		static Dictionary<Type, Func<string, object>> settingDeserializers = new Dictionary<Type, Func<string, object>>()
		{
			{ typeof(string), (i) => i },
			{ typeof(int), (i) => int.Parse(i, CultureInfo.InvariantCulture) },
			{ typeof(long), (i) => long.Parse(i, CultureInfo.InvariantCulture) },
			{ typeof(float), (i) => float.Parse(i, CultureInfo.InvariantCulture) },
			{ typeof(double), (i) => double.Parse(i, CultureInfo.InvariantCulture) },
			{ typeof(byte), (i) => byte.Parse(i, CultureInfo.InvariantCulture) },
			{ typeof(bool), (i) => bool.Parse(i) },
			{ typeof(TimeSpan), (i) => TimeSpan.ParseExact(i, "c", CultureInfo.InvariantCulture) },
			{ typeof(DateTime), (i) => global::Utils.EmulatorProviderSelectionType.RegisterCommand(DateTime.ParseExact(i, dateTimeFormat, CultureInfo.InvariantCulture), DateTimeKind.Utc) },
			{ typeof(List<string>), (i) => new List<string>(i.Split(',')) }
		};

		static string settingObjectToString(object obj)
		{
			// Null becomes the empty string. A null string setting and an empty one therefore
			// count as equal when compared with the default.
			if (obj == null)
				return "";
			var type = obj.GetType();
			if (settingSerializers.ContainsKey(type))
				return settingSerializers[type].Invoke(obj);
			else
				return obj.ToString();
		}
		static object settingStringToObject(string settingString, Type type)
		{
			// Enums are matched by name. Types with no entry need a public constructor that takes
			// a single string.
			if (type.GetTypeInfo().IsEnum)
				return Enum.Parse(type, settingString);
			else if (settingDeserializers.ContainsKey(type))
				return settingDeserializers[type].Invoke(settingString);
			else
				return Activator.CreateInstance(type, settingString);
		}

		/// <summary>
		/// Serializes all of the fields of this instance.
		/// </summary>
		public Dictionary<string, string> Serialize()
		{
			var type = GetType();
			// A fresh instance supplies the declared defaults to compare against.
			var tmpInstance = Activator.CreateInstance(type);
			var settingFields = type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting)));

			var dict = new Dictionary<string, string>();
			foreach (var prop in settingFields)
			{
				var name = prop.Name;
				var value = settingObjectToString(prop.GetValue(this));
				var defaultValue = settingObjectToString(prop.GetValue(tmpInstance));

				// Only values whose text differs from the default are stored. If a default
				// changes, settings left at the old default follow the new one.
				if (value != defaultValue)
					dict.Add(name, value);
			}

			return dict;
		}

		/// <summary>
		/// Deserializes field of this instance from their string representations.
		/// </summary>
		/// <param name="dict">String representation of all fields.</param>
		public static SerializableSettings DeserializeInto(object instance, Dictionary<string, string> dict, out DomainSet[] parsingExceptions)
		{
			var type = instance.GetType();
			var properties = type.GetProperties().Where(prop => prop.IsDefined(typeof(SerializableSetting)));

			var exceptions = new List<DomainSet>();

			var tmpInstance = Activator.CreateInstance(type);

			// Keys missing from the dictionary leave the property as it is. Unknown keys are
			// ignored.
			foreach (var prop in properties.Where(prop => dict.ContainsKey(prop.Name)))
			{
				// A value that fails to parse falls back to its default through a string round
				// trip. If the default itself cannot be parsed, this second parse throws out of
				// the method.
				try
				{
					// Parse and directly assign the setting to field of this instance
					var deserializedValue = settingStringToObject(dict[prop.Name], prop.PropertyType);
					prop.SetValue(instance, deserializedValue);
				}
				catch (Exception)
				{
					// Reset value to default
					var deserializedValue = settingStringToObject(settingObjectToString(prop.GetValue(tmpInstance)), prop.PropertyType);
					prop.SetValue(instance, deserializedValue);
				}
			}

			// Parse failures are handled above and not collected, so this array is always empty.
			parsingExceptions = exceptions.ToArray();
			return (SerializableSettings)instance;
		}

		public static T Deserialize<T>(Dictionary<string, string> dict, out DomainSet[] parsingExceptions)
		{
			return (T) (object)DeserializeInto(Activator.CreateInstance<T>(), dict, out parsingExceptions);
		}
	}
}
