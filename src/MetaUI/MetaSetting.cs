/*
 * MetaSetting mirrors an object graph as a tree of named settings and writes edits back into it.
 * Load walks an object by reflection and turns leaf values into typed nodes, lists into indexed
 * children and other objects into one child per selected property. Save walks the tree again and
 * writes values into a target object, reusing or creating nested objects. For JSON, only Name, the
 * value string, Type, ComplexType and Children are kept, so Init must run afterwards to restore
 * Parent links, Tree and the typed value. Every value change raises OnChange on the node, then on
 * each ancestor, then once on Tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CoreLib;
using CoreLib.Net;
using Newtonsoft.Json;
using Seldevel.Utils;
using MAS = CoreLib.Net.MagHubShared;

namespace MetaUI
{
	[JsonObject(MemberSerialization.OptIn)]
	public partial class MetaSetting
	{
		public MetaSetting()
		{
		}

		[JsonProperty("Name", NullValueHandling = NullValueHandling.Ignore)]
		public string Name { get; set; }

		/// <summary>
		/// Only SetValue writes this, using the invariant-culture text of the typed value, or an
		/// empty string when the value is null; Init parses it back after deserialization.
		/// </summary>
		[JsonProperty("Value", NullValueHandling = NullValueHandling.Ignore)]
		public string ValueStr { get; private set; }

		[JsonProperty("Type", NullValueHandling = NullValueHandling.Ignore)]
		public MetaSettingType ValueType { get; set; }

		[JsonProperty("ComplexType", NullValueHandling = NullValueHandling.Ignore)]
		public string ComplexType { get; set; }

		[JsonProperty("Children", NullValueHandling = NullValueHandling.Ignore)]
		public List<MetaSetting> Children { get; set; }

		/// <summary>
		/// Not serialized; Init and AddChild set it on every node in the subtree.
		/// </summary>
		public MetaSettings Tree { get; set; }

		/// <summary>
		/// The CLR type that matches ValueType, kept in step by SetValueTypeType; while it is
		/// non-null, SetValue converts incoming values to it.
		/// </summary>
		System.Type ValueTypeType;

		object _value { get; set; }
		/// <summary>
		/// Assigning goes through SetValue, so conversion, ValueStr and change events all follow.
		/// </summary>
		public object Value
		{
			get => GetValue();
			set => SetValue(value);
		}

		/// <summary>
		/// Not serialized; Init and AddChild set it again.
		/// </summary>
		public MetaSetting Parent { get; set; }

		public event SettingChangedHandler OnChange;

		/// <summary>
		/// Returns null when no node in this subtree matches.
		/// </summary>
		public MetaSetting this[string setting] => GetSetting(setting);

		/// <summary>
		/// Tries this node by Name or Path, then by list index, then searches the children
		/// depth-first and returns the first match.
		/// </summary>
		public MetaSetting GetSetting(string name)
		{
			if (name == Name || name == Path)
				return this;
			var inParentList = false;
			if (Name != null)
			{
				if (name.StartsWith(Name))
				{
					if (Parent != null)
					{
						// A child of a list is matched by position: "Item[2]" matches when this
						// node is the parent's third child, taking the index after the last '['.
						// When this branch applies, the node's own list lookup below is skipped.
						if (Parent.ValueType == MetaSettingType.List)
						{
							inParentList = true;
							var start = name.LastIndexOf('[');
							var end = name.IndexOf(']', start + 1);
							if (start >= 0 && end >= 0)
							{
								var idx = name.Substring(start + 1, end - start - 1);
								var i = 0;
								if (int.TryParse(idx, out i))
								{
									if (Parent.Children.IndexOf(this) == i)
									{
										return this;
									}
								}
							}
						}
					}
				}
			}
			if (Name != null && !inParentList)
			{
				if (name.StartsWith(Name))
				{
					if (ValueType == MetaSettingType.List)
					{
						// Each index after the name steps one list deeper, so "X[0][1]" is item 1 of X[0].
						var start = Name.Length;
						var end = name.IndexOf(']', start);
						var item = this;
						var i = 0;
						// Stops at the first character that is not '[', an index that does not
						// parse, or one out of range. For "X[5]" on a list with 3 children no step
						// is taken, and the search falls through to the children.
						while (start < name.Length && name[start] == '[' && end > start && int.TryParse(name.Substring(start + 1, end - start - 1), out i) && item.Children?.Count > i)
						{
							item = item.Children[i];
							start = end + 1;
							end = name.IndexOf(']', start);
						}
						// Only counts when at least one index was taken and the whole name was
						// used, so "X[0]junk" is not matched here.
						if (item != this && start == name.Length)
						{
							return item;
						}
					}
				}
			}

			if(Children != null)
            {
				foreach (var child in Children)
				{
					var r = child.GetSetting(name);
					if (r != null)
						return r;
				}
			}
			return null;
		}

		string _path;
		/// <summary>
		/// Built on first read as the parent's path, a dot, then Name, and cached after that.
		/// Example: root "A" with child "B" gives "A.B". Later changes to Name or Parent do not
		/// change a cached path.
		/// </summary>
		public string Path
		{
			get
			{
				if (string.IsNullOrEmpty(_path))
				{
					if (Parent != null)
					{
						// _path is still empty here, so this takes just the parent's path.
						_path = Parent.Path + _path;
					}

					if (string.IsNullOrEmpty(_path))
						_path = Name;
					else
						_path = _path + '.' + Name;
				}
				return _path;
			}
		}

		/// <summary>
		/// Parent is set before Init, so the child's Path and event bubbling reach this node; Init
		/// then attaches Tree and parses the child's value string.
		/// </summary>
		public void AddChild(MetaSetting setting)
		{
			if(Children == null)
			{
				Children = new List<MetaSetting>();
			}
			setting.Parent = this;
			Children.Add(setting);
			setting.Init(Tree);
		}

		/// <summary>
		/// For complex nodes this is the loaded object itself; for leaf nodes Load copies the
		/// parent's object, which is what SetValueAndPersist writes a property on.
		/// </summary>
		public object BackingObject { get; set; }

		/// <summary>
		/// Merges by Name, using the first child with that name. With overwrite, the whole matching
		/// subtree is replaced. Without it, only the incoming children are merged in recursively,
		/// and existing values are kept. Names with no match are added.
		/// </summary>
		public void AddWithChildren(MetaSetting newSetting, bool overwrite)
		{
			MetaSetting setting = null;
			if(Children != null)
			{
				foreach (var child in Children)
				{
					if (child.Name == newSetting.Name)
					{
						setting = child;
						break;
					}
				}
			}

			if (setting != null)
			{
				if (overwrite)
				{
					Children.Remove(setting);
					AddChild(newSetting);
				}
				else
				{
					if (newSetting.Children != null)
					{
						foreach (var child in newSetting.Children)
						{
							setting.AddWithChildren(child, overwrite);
						}
					}
				}
			}
			else
				AddChild(newSetting);
		}

		/// <summary>
		/// Types that are stored as a single value instead of a subtree.
		/// </summary>
		private static bool IsPrimitive(System.Type type)
		{
			return type.GetTypeInfo().IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal) || type == typeof(TimeSpan) || type.GetTypeInfo().IsEnum;
		}

		/// <summary>
		/// The runtime type of a non-null value takes the place of the declared type.
		/// </summary>
		public void Load(System.Type type, object value)
		{
			if (value != null)
			{
				type = value.GetType();
			}
			if (IsPrimitive(type))
			{
				// Parent must already be set when a leaf is loaded, because the leaf borrows the
				// parent's object.
				BackingObject = Parent.BackingObject;
				SetType(type);
				SetValue(value);
			}
			else
			{
				// A null complex value leaves the node without children or a type.
				if (value == null)
					return;
				BackingObject = value;
				Children = new List<MetaSetting>();

			
				// Save resolves this name to recreate nested objects that have no backing
				// instance.
				ComplexType = type.AssemblyQualifiedName;

				if(IsList(type, value))
				{
					ValueType = MetaSettingType.List;
					// Each non-null item becomes a child named after its runtime type. Null items
					// are skipped, so child indices count only non-null items.
					foreach (var listItem in (IEnumerable)value)
					{
						if (listItem != null)
						{
							var setting = new MetaSetting();
							setting.Name = listItem.GetType().Name;
							setting.Parent = this;
							setting.Load(listItem.GetType(), listItem);
							Children.Add(setting);
						}
					}
				}
                else if (type == typeof(MAS.VasDictionary))
				{
					// Entries become children named by key. A null value still gets a child, with
					// no children of its own, so Save writes null back under that key.
					foreach (var kvp in ((MAS.VasDictionary)value))
					{
						var val = kvp.Value;
						var setting = new MetaSetting();
						setting.Name = kvp.Key;
						setting.Parent = this;
						if(val != null)
							setting.Load(val.GetType(), val);
						Children.Add(setting);
					}
				}
				else
				{
					var json = value as JsonSetting;
                    if (json != null)
                    {
						// The value is stored before SetType runs, while no target type is set
						// yet, so it is kept as given; only later SetValue calls convert it to
						// int.
						SetValue(json.Value);
						SetType(typeof(int));
						BackingObject = value;
						return;
                    }

					// With no attribute, every public writable instance property is included
					// except those marked ignore. In opt-in mode, only properties marked to
					// serialize are included. Read-only properties are always skipped.
					var attType = (MetaSettingOptionAttribute)System.Attribute.GetCustomAttribute(type.GetTypeInfo(), typeof(MetaSettingOptionAttribute));
					var inclusion = attType?.MemberInclusion ?? MemberInclusion.OptOut;
					var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
					for (var ipi = 0; ipi < props.Length; ipi++)
					{
						var propertyInfo = props[ipi];
						if (!propertyInfo.CanWrite)
							continue;

						if (inclusion == MemberInclusion.OptIn && propertyInfo.GetCustomAttributes<MetaSettingSerializeAttribute>(true).Count() == 0)
							continue;

						if (inclusion == MemberInclusion.OptOut)
						{
							if (propertyInfo.GetCustomAttributes<MetaSettingIgnoreAttribute>(true).Count() > 0)
							{
								continue;
							}
						}

						var val = propertyInfo.GetValue(value);

						var setting = new MetaSetting();
						setting.Name = propertyInfo.Name;
						setting.Parent = this;
						setting.Load(propertyInfo.PropertyType, val);

						Children.Add(setting);
					}
				}
			}
		}

		/// <summary>
		/// Writes this subtree into target, the reverse of Load. A null target does nothing.
		/// </summary>
		public void Save(object target)
		{
			if (target == null)
				return;
			var targetType = target.GetType();
			if (IsList(targetType, target))
			{
				// The element type is taken from the list's public indexer property.
				var embeddedListType = targetType.GetProperty("Item")
					.PropertyType;
				var targetAsList = (IList)target;
				if(Children == null)
				{
					targetAsList.Clear();
				}

				if(Children != null)
				{
					// Extra trailing items are removed first, so the target ends with exactly one
					// item per child.
					while (targetAsList.Count > Children.Count)
					{
						targetAsList.RemoveAt(targetAsList.Count - 1);
					}

					for (var i = 0; i < Children.Count; ++i)
					{
						var child = Children[i];
						// Leaf elements are copied as values, overwriting the item at that index
						// or appending one.
						if (IsPrimitive(embeddedListType))
						{
							var idkWhatToCallThis = child.GetValue();

							if (targetAsList.Count <= i)
							{
								targetAsList.Add(idkWhatToCallThis);
							}
							else
							{
								targetAsList[i] = idkWhatToCallThis;
							}
						}
						else
						{
							// A child that keeps the object it was loaded from saves into that
							// same instance and puts it at index i.
							if(child.BackingObject != null)
							{
								child.Save(child.BackingObject);
								var idkWhatToCallThis = child.BackingObject;
								if (targetAsList.Count <= i)
								{
									targetAsList.Add(idkWhatToCallThis);
								}
								else
								{
									targetAsList[i] = idkWhatToCallThis;
								}
							}
							else
							{
								// Otherwise the stored type must resolve and be assignable to the
								// element type. An existing item is reused only if it is exactly
								// that type; if not, it is replaced with a new instance.
								var embeddedType = ResolveComplexType(child.ComplexType, embeddedListType);
								
								object childentry;

								if (targetAsList.Count <= i)
								{
									childentry = Activator.CreateInstance(embeddedType);
									targetAsList.Add(childentry);
								}
								else if (targetAsList[i].GetType() == embeddedType)
								{
									childentry = targetAsList[i];
								}
								else
								{
									targetAsList[i] = childentry = Activator.CreateInstance(embeddedType);
								}

								child.Save(childentry);
							}
						}

					}
				}
			}
			else
			{
				var properties = targetType.GetProperties();
				// Children with no matching property are ignored, and properties with no matching
				// child are left as they are.
				bool isDictionary = targetType == typeof(MAS.VasDictionary);
				foreach (var child in Children ?? Enumerable.Empty<MetaSetting>())
				{
					if (isDictionary)
					{
						var dict = (IDictionary<string, object>)target;

						// Leaf values go in as they are. A child with no children writes null.
						// Otherwise the existing value is filled, or an instance created from
						// ComplexType is stored and then filled.
						if(child._value != null && IsPrimitive(child._value.GetType()))
						{
							dict[child.Name] = child._value;
						}
						else
						{
							if(child.Children == null)
							{
								dict[child.Name] = null;
							}
							else
							{
								object existing = null;
								dict.TryGetValue(child.Name, out existing);
								if(existing == null)
								{
									existing = Activator.CreateInstance(System.Type.GetType(child.ComplexType));
									dict[child.Name] = existing;
								}

								child.Save(existing);
							}
							
						}
					}

					

					var propertyInfo = properties.FirstOrDefault(p => p.Name == child.Name);
					if (propertyInfo != null)
					{
						if (IsPrimitive(propertyInfo.PropertyType))
						{
							// Value has already been converted to the node's CLR type by SetValue.
							propertyInfo.SetValue(target, child.Value);
						}
						else if (propertyInfo.PropertyType.GetTypeInfo().IsSubclassOf(typeof(ExtendedEnum)))
						{
							// ExtendedEnum properties are built by the type's static
							// FromDisplayString method, which is passed the stored value.
							var convertToExtendedEnumMethod = propertyInfo.PropertyType.GetMethod("FromDisplayString");
							if (convertToExtendedEnumMethod == null)
							{
								throw new Exception("Unable to convert to enum type '" + propertyInfo.PropertyType.Name + "' which doesn't implement '" + nameof(ExtendedEnum) + "', and doesn't define a static method  called 'FromDisplayString'");
							}

							var convertedEnum = convertToExtendedEnumMethod.Invoke(propertyInfo.PropertyType, new[] {child.Value});
							propertyInfo.SetValue(target, convertedEnum);
						}
						else
						{
                            // A nested object with no child nodes is written as null. Otherwise
                            // the current object is filled, or one is created from ComplexType
                            // after checking it fits the property type.
                            if(child.Children == null)
                            {
								propertyInfo.SetValue(target, null);
                            }
                            else
                            {
								var embeddedObject = propertyInfo.GetValue(target);
								if (embeddedObject == null)
								{
									embeddedObject = Activator.CreateInstance(ResolveComplexType(child.ComplexType, propertyInfo.PropertyType));
									propertyInfo.SetValue(target, embeddedObject);
								}

								child.Save(embeddedObject);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Enums are stored as Int32. A type not listed here leaves ValueType unchanged, but the
		/// CLR type is still refreshed from it.
		/// </summary>
		public void SetType(System.Type type)
		{
			if (type == typeof(string))
				ValueType = MetaSettingType.String;
			else if (type == typeof(Int16))
				ValueType = MetaSettingType.Int16;
			else if (type == typeof(int))
				ValueType = MetaSettingType.Int32;
			else if (type == typeof(Int64))
				ValueType = MetaSettingType.Int64;
			else if (type == typeof(UInt16))
				ValueType = MetaSettingType.UInt16;
			else if (type == typeof(UInt32))
				ValueType = MetaSettingType.UInt32;
			else if (type == typeof(UInt64))
				ValueType = MetaSettingType.UInt64;
			else if (type.GetTypeInfo().IsEnum)
				ValueType = MetaSettingType.Int32;
			else if (type == typeof(float))
				ValueType = MetaSettingType.Float;
			else if (type == typeof(bool))
				ValueType = MetaSettingType.Bool;
			else if (type == typeof(double))
				ValueType = MetaSettingType.Double;
			else if (type == typeof(decimal))
				ValueType = MetaSettingType.Decimal;
			else if (type == typeof(TimeSpan))
				ValueType = MetaSettingType.Timespan;
			else if (type == typeof(DateTime))
				ValueType = MetaSettingType.DateTime;

			SetValueTypeType();
		}

		/// <summary>
		/// With a known type, Convert.ChangeType coerces the value, so "42" becomes 42 and 3.7
		/// becomes 4 for Int32. Values that cannot be converted throw. Events fire on every call,
		/// even when the value is unchanged.
		/// </summary>
		public void SetValue(object value)
		{
			if(ValueTypeType != null && value != null)
			{
				_value = Convert.ChangeType(value, ValueTypeType);
			}
			else
			{
				_value = value;
			}
			ValueStr = _value == null ? string.Empty : Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
			FireSettingChanged();
		}

		/// <summary>
		/// The node fires first, then each ancestor from nearest to root, then the tree once with
		/// the node that changed.
		/// </summary>
		public void FireSettingChanged()
		{
			OnChange?.Invoke(this);

			var par = Parent;
			while (par != null)
			{
				par.OnChange?.Invoke(par);
				par = par.Parent;
			}

			if (Tree != null)
			{
				Tree.FireSettingChanged(this);
			}
		}

		/// <summary>
		/// The value as given, not the converted one, is written to the property named like this
		/// node. Nothing is written if BackingObject has no such property.
		/// </summary>
		public void SetValueAndPersist(object value)
		{
			SetValue(value);
			if (BackingObject != null)
			{
				var prop = BackingObject.GetType().GetProperty(Name);
				if(prop != null)
				{
					prop.SetValue(BackingObject, value);
				}
			}
		}

		/// <summary>
		/// The cast unboxes, so T must match the stored type exactly: a stored int read as long
		/// throws.
		/// </summary>
		public T GetValue<T>()
		{
			if (_value == null)
				return default(T);
			return (T)GetValue(typeof(T));
		}

		public object GetValue()
		{
			return _value;
		}

		/// <summary>
		/// Falls back to zero for value types and null for reference types.
		/// </summary>
		public object GetValue(System.Type type)
		{
			return Value ?? GetDefault(type);
		}

		private static object GetDefault(System.Type type)
		{
			return type.GetTypeInfo().IsValueType ? Activator.CreateInstance(type) : null;
		}

		/// <summary>
		/// Throws InvalidOperationException when the name is null, does not resolve, or does not
		/// fit the expected type.
		/// </summary>
		private static System.Type ResolveComplexType(string typeName, System.Type expectedType)
		{
			var type = typeName == null ? null : System.Type.GetType(typeName);
			if (type == null || expectedType == null || !expectedType.IsAssignableFrom(type))
				throw new InvalidOperationException("Type '" + typeName + "' cannot be used where '" + expectedType + "' is expected");
			return type;
		}

		/// <summary>
		/// A failed parse gives the type's default, since TryParse sets its output to default:
		/// Int32 "abc" gives 0. Floating-point, decimal and date parsing use the invariant culture,
		/// while integers and bool use the current culture. ValueType None, or a type not listed,
		/// gives null.
		/// </summary>
		public object StringToValueType(string value, DisplayFormat format = DisplayFormat.NotSpecified)
		{
			object newValue = null;
			switch (ValueType)
			{
				case MetaSettingType.String:
					newValue = value;
					break;
				case MetaSettingType.Timespan:
					// "1500" gives 1.5 seconds; text that does not parse leaves null.
					if(format == DisplayFormat.Milliseconds)
					{
						long l = 0;
						if(Int64.TryParse(value, out l))
						{
							newValue = TimeSpan.FromMilliseconds(l);
						}
					}
					else if(format == DisplayFormat.DisplayTime)
					{
						newValue = value.TimeSpanFromString();
					}
					else
					{
						TimeSpan ts;
						TimeSpan.TryParse(value, out ts);
						newValue = ts;
					}
					break;
				case MetaSettingType.DateTime:
					DateTime d;
					DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);
					newValue = d;
					break;
				case MetaSettingType.Double:
					double dd;
					double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dd);
					newValue = dd;
					break;
				case MetaSettingType.Decimal:
					decimal dec;
					decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out dec);
					newValue = dec;
					break;
				case MetaSettingType.Float:
					float f;
					float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);
					newValue = f;
					break;
				case MetaSettingType.Int16:
					Int16 i16;
					Int16.TryParse(value, out i16);
					newValue = i16;
					break;
				case MetaSettingType.Int32:
					int i;
					int.TryParse(value, out i);
					newValue = i;
					break;
				case MetaSettingType.Int64:
					Int64 i64;
					Int64.TryParse(value, out i64);
					newValue = i64;
					break;
				case MetaSettingType.UInt16:
					UInt16 u16;
					UInt16.TryParse(value, out u16);
					newValue = u16;
					break;
				case MetaSettingType.UInt32:
					UInt32 u32;
					UInt32.TryParse(value, out u32);
					newValue = u32;
					break;
				case MetaSettingType.UInt64:
					UInt64 u64;
					UInt64.TryParse(value, out u64);
					newValue = u64;
					break;
				case MetaSettingType.Bool:
					bool b;
					bool.TryParse(value, out b);
					newValue = b;
					break;
			}
			return newValue;
		}

		public void SetValueFromString(string value)
		{
			// Uses the default format, so TimeSpan text goes through TimeSpan.TryParse.
			SetValue(StringToValueType(value));
		}

		void SetValueTypeType()
		{
			// None clears the type so SetValue stores values as they are. Types not listed, such
			// as List, leave the previous CLR type in place.
			switch (ValueType)
			{
				case MetaSettingType.None:
					ValueTypeType = null;
					break;
				case MetaSettingType.String:
					ValueTypeType = typeof(string);
					break;
				case MetaSettingType.Timespan:
					ValueTypeType = typeof(TimeSpan);
					break;
				case MetaSettingType.DateTime:
					ValueTypeType = typeof(DateTime);
					break;
				case MetaSettingType.Double:
					ValueTypeType = typeof(double);
					break;
				case MetaSettingType.Decimal:
					ValueTypeType = typeof(decimal);
					break;
				case MetaSettingType.Float:
					ValueTypeType = typeof(float);
					break;
				case MetaSettingType.Int16:
					ValueTypeType = typeof(Int16);
					break;
				case MetaSettingType.Int32:
					ValueTypeType = typeof(int);
					break;
				case MetaSettingType.Int64:
					ValueTypeType = typeof(Int64);
					break;
				case MetaSettingType.UInt16:
					ValueTypeType = typeof(UInt16);
					break;
				case MetaSettingType.UInt32:
					ValueTypeType = typeof(UInt32);
					break;
				case MetaSettingType.UInt64:
					ValueTypeType = typeof(UInt64);
					break;
				case MetaSettingType.Bool:
					ValueTypeType = typeof(bool);
					break;
			}
		}

		/// <summary>
		/// Rebuilds runtime state after deserialization. It sets Tree, re-links each child to its
		/// parent, and parses the value string when no typed value is set yet. For example, Int32
		/// with value "7" becomes 7. A null saved as an empty string comes back as the default,
		/// such as 0 for Int32. Parsing raises change events.
		/// </summary>
		public void Init(MetaSettings tree)
		{
			Tree = tree;
			if (ValueType != MetaSettingType.None)
			{
				SetValueTypeType();
				if (Value == null)
				{
					if (ValueStr != null)
					{
						SetValueFromString(ValueStr);
					}
				}
			}

			if(Children != null)
			{
				foreach (var child in Children)
				{
					child.Parent = this;
					child.Init(tree);
				}
			}
		}
	}
}
