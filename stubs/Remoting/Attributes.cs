// Replaces the maker's missing Remoting library: contract attributes and the ConstructType enum.
using System;

namespace Remoting
{
	/// <summary>
	/// Which side builds a class (Client, Server, Both; also the side given to ContractHelper.Init).
	/// The other members only mark a class as constructible and count as either side.
	/// </summary>
	public enum ConstructType
	{
		Client = 1,
		Server = 2,
		Both = 3,
		DataContract,
		MarshalByValue,
		Proxy,
		Persistence,
		ByClassName,
		Class,
		CommandDTO,
		Multicast,
		Struct,
		Singleton,
		Serializable,
		IntegrityCounter,
		ClassInstance,
		Body,
		Base,
		AnonymousClass
	}

	/// <summary>
	/// Marks a type that crosses the wire.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class ContractAttribute : Attribute
	{
		public ContractAttribute()
		{
		}

		public ContractAttribute(int version)
		{
			Version = version;
		}

		public int Version { get; }

		public string SemanticVersion { get; set; }
	}

	/// <summary>
	/// Marks a property that travels; a class implementing an interface with such properties sends
	/// only those.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class MemberAttribute : Attribute
	{
		public MemberAttribute(int id)
		{
			Id = id;
		}

		public int Id { get; }
	}

	/// <summary>
	/// Marks a class the receiving side may build for a value declared as an interface it implements.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public sealed class ConstructClassAttribute : Attribute
	{
		public ConstructClassAttribute(ConstructType type)
		{
			Type = type;
		}

		public ConstructType Type { get; }
	}

	/// <summary>
	/// The object travels as an instance of the surrogate type (through an implicit operator when
	/// one exists); a service then stays on the server and the surrogate is its client proxy.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class HasSurrogateTypeAttribute : Attribute
	{
		public HasSurrogateTypeAttribute(Type surrogateType)
		{
			SurrogateType = surrogateType;
		}

		public Type SurrogateType { get; }
	}

	/// <summary>
	/// The method runs on the object just before it is serialized.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class BeforeSerializeAttribute : Attribute
	{
	}

	/// <summary>
	/// The method runs on the object just after it is deserialized.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class AfterDeserializeAttribute : Attribute
	{
	}
}
