using System.Collections;
using System.Collections.Generic;

namespace MetaUI
{
	public partial class MetaSetting
	{
		/// <summary>
		/// Copies name, type, value and the whole subtree into target and returns it. The copy has
		/// no parent, tree or handlers; adding it with AddChild links it. Without keepBackingObject
		/// the copy holds no backing objects, so saving it builds new objects instead of writing
		/// into the source's.
		/// </summary>
		public MetaSetting Copy(MetaSetting target, bool keepBackingObject)
		{
			target.Name = Name;
			target.ValueType = ValueType;
			target.ComplexType = ComplexType;
			target.ValueTypeType = ValueTypeType;
			target._value = _value;
			target.ValueStr = ValueStr;
			if (keepBackingObject)
			{
				target.BackingObject = BackingObject;
			}
			if (Children != null)
			{
				target.Children = new List<MetaSetting>();
				foreach (var child in Children)
				{
					var childCopy = child.Copy(new MetaSetting(), keepBackingObject);
					childCopy.Parent = target;
					target.Children.Add(childCopy);
				}
			}
			return target;
		}

		/// <summary>
		/// A value is walked as a list when it is an IList; a null value is not a list.
		/// </summary>
		private static bool IsList(System.Type type, object value)
		{
			return value is IList;
		}
	}
}
