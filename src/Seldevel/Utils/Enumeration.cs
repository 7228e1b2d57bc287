using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Seldevel.Utils
{
	/// <summary>
	/// Base of class-style enumerations: the members are the public static fields or properties
	/// of the subclass's own type, each with the number it is stored as. Members are equal when
	/// type and number are, so a copy equals the static member.
	/// </summary>
	public abstract class Enumeration
	{
		protected Enumeration(int value, string name)
		{
			Value = value;
			Name = name;
		}

		public int Value { get; private set; }

		public string Name { get; private set; }

		public override string ToString()
		{
			return Name;
		}

		public static IEnumerable<T> GetAll<T>() where T : Enumeration
		{
			const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;
			return typeof(T).GetFields(flags).Where(f => f.FieldType == typeof(T)).Select(f => (T)f.GetValue(null))
				.Concat(typeof(T).GetProperties(flags).Where(p => p.PropertyType == typeof(T)).Select(p => (T)p.GetValue(null)));
		}

		/// <summary>
		/// The member stored as value; the first member when no member has that number.
		/// </summary>
		public static T FromValueOrFirst<T>(int value) where T : Enumeration
		{
			List<T> all = GetAll<T>().ToList();
			return all.FirstOrDefault(e => e.Value == value) ?? all.FirstOrDefault();
		}

		public override bool Equals(object obj)
		{
			return obj is Enumeration other && other.GetType() == GetType() && other.Value == Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public static bool operator ==(Enumeration left, Enumeration right)
		{
			return left is null ? right is null : left.Equals(right);
		}

		public static bool operator !=(Enumeration left, Enumeration right)
		{
			return !(left == right);
		}
	}
}
