// Replaces the maker's missing Remoting library: value serialization (JSON via Newtonsoft), contract
// class lookup and the server-side call dispatch.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Remoting.Internal;

namespace Remoting
{
	public static class Serializer
	{
		private static readonly ConcurrentDictionary<Type, Tuple<Func<object, byte[]>, Func<Type, byte[], object>>> custom = new ConcurrentDictionary<Type, Tuple<Func<object, byte[]>, Func<Type, byte[], object>>>();

		/// <summary>
		/// Values of T (and types derived from it) travel as the bytes the given functions make and
		/// read.
		/// </summary>
		public static void RegisterCustomSerializer<T>(Func<object, byte[]> serialize, Func<Type, byte[], object> deserialize)
		{
			custom[typeof(T)] = Tuple.Create(serialize, deserialize);
		}

		internal static Tuple<Func<object, byte[]>, Func<Type, byte[], object>> Find(Type type)
		{
			return custom.FirstOrDefault(kv => kv.Key.IsAssignableFrom(type)).Value;
		}
	}

	public static class ContractHelper
	{
		private static readonly List<Assembly> assemblies = new List<Assembly>();
		private static readonly ConcurrentDictionary<Type, Type> classes = new ConcurrentDictionary<Type, Type>();
		private static ConstructType side = ConstructType.Both;

		/// <summary>
		/// Sets the side this process plays and adds assemblies to search for [ConstructClass]
		/// classes.
		/// </summary>
		public static void Init(ConstructType type, Assembly[] assemblies)
		{
			lock (ContractHelper.assemblies)
			{
				side = type;
				ContractHelper.assemblies.AddRange(assemblies.Except(ContractHelper.assemblies));
				classes.Clear();
			}
		}

		/// <summary>
		/// The [ConstructClass] class with a parameterless constructor that implements (or derives
		/// from) the declared type and may be built on this side; a class of exactly this side first.
		/// </summary>
		internal static Type FindConstructClass(Type declared)
		{
			return classes.GetOrAdd(declared, t =>
			{
				Assembly[] search;
				lock (assemblies)
					search = assemblies.Append(t.Assembly).Distinct().ToArray();
				return search.SelectMany(Types)
					.Select(c => new { c, a = c.GetCustomAttribute<ConstructClassAttribute>() })
					.Where(x => x.a != null && !x.c.IsAbstract && t.IsAssignableFrom(x.c) && x.c.GetConstructor(Type.EmptyTypes) != null
						&& !x.c.IsDefined(typeof(HasSurrogateTypeAttribute)) && !typeof(RemotableService).IsAssignableFrom(x.c)
						&& x.a.Type != (side == ConstructType.Client ? ConstructType.Server : side == ConstructType.Server ? ConstructType.Client : (ConstructType)0))
					.OrderBy(x => x.a.Type == side ? 0 : 1)
					.Select(x => x.c).FirstOrDefault();
			});
		}

		private static IEnumerable<Type> Types(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}
	}
}

namespace Remoting.Internal
{
	internal static class Wire
	{
		private static readonly Resolver resolver = new Resolver();

		internal static JsonSerializer CreateSerializer(Connection connection)
		{
			var settings = new JsonSerializerSettings
			{
				ContractResolver = resolver,
				TypeNameHandling = TypeNameHandling.Auto,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
#pragma warning disable SYSLIB0050 // Newtonsoft's context is a StreamingContext
				Context = new StreamingContext(StreamingContextStates.Remoting, connection)
#pragma warning restore SYSLIB0050
			};
			settings.Converters.Add(new RemotingConverter());
			return JsonSerializer.Create(settings);
		}

		internal static string TypeName(Type type)
		{
			return type.FullName + ", " + type.Assembly.GetName().Name;
		}

		internal static Type Resolve(string name)
		{
			if (name == null)
				return null;
			var type = Type.GetType(name, false);
			if (type != null)
				return type;
			var fullName = name.Split(',')[0];
			return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
		}

		/// <summary>
		/// Rebuilds a server exception: same type when it has a message constructor, else a plain
		/// Exception naming the server's type.
		/// </summary>
		internal static Exception MakeException(string typeName, string message)
		{
			var type = Resolve(typeName);
			if (type != null && typeof(Exception).IsAssignableFrom(type))
			{
				try
				{
					var withInner = type.GetConstructor(new[] { typeof(string), typeof(Exception) });
					if (withInner != null)
						return (Exception)withInner.Invoke(new object[] { message, null });
					var plain = type.GetConstructor(new[] { typeof(string) });
					if (plain != null)
						return (Exception)plain.Invoke(new object[] { message });
				}
				catch (TargetInvocationException)
				{
				}
			}
			return new Exception(typeName + ": " + message);
		}

		internal static object ToSurrogate(object value, Type surrogate)
		{
			var op = surrogate.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == surrogate && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
			return op != null ? op.Invoke(null, new[] { value }) : Activator.CreateInstance(surrogate);
		}
	}

	/// <summary>
	/// Sends only [Member] properties when the type has any (plus ContractID of proxies), only
	/// settable properties of proxies, and runs [BeforeSerialize]/[AfterDeserialize] methods; a
	/// deserialized proxy gets the connection's client transport.
	/// </summary>
	internal sealed class Resolver : DefaultContractResolver
	{
		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			var members = new HashSet<string>(type.GetInterfaces().Append(type).SelectMany(t => t.GetProperties())
				.Where(p => p.IsDefined(typeof(MemberAttribute), true)).Select(p => p.Name));
			bool proxy = typeof(RemotableBase).IsAssignableFrom(type);
			if (members.Count > 0 && proxy)
				members.Add(nameof(RemotableBase.ContractID));
			return base.CreateProperties(type, memberSerialization)
				.Where(p => members.Count > 0 ? members.Contains(p.UnderlyingName) : !proxy || p.Writable).ToList();
		}

		protected override JsonObjectContract CreateObjectContract(Type type)
		{
			var contract = base.CreateObjectContract(type);
			foreach (var m in Marked(type, typeof(BeforeSerializeAttribute)))
				contract.OnSerializingCallbacks.Add((o, c) => m.Invoke(o, null));
			foreach (var m in Marked(type, typeof(AfterDeserializeAttribute)))
				contract.OnDeserializedCallbacks.Add((o, c) => m.Invoke(o, null));
			if (typeof(Remotable).IsAssignableFrom(type))
				contract.OnDeserializedCallbacks.Add((o, c) =>
				{
					var client = (c.Context as Connection)?.Client;
					if (client != null)
						((Remotable)o).SetTransport(client);
				});
			return contract;
		}

		// A serializable object (an exception) reads its entries with typed getters, so numbers in
		// it go plain rather than with their type.
		protected override JsonISerializableContract CreateISerializableContract(Type type)
		{
			var contract = base.CreateISerializableContract(type);
			contract.ItemConverter = new EntryConverter();
			return contract;
		}

		private sealed class EntryConverter : JsonConverter
		{
			public override bool CanConvert(Type type) => true;

			public override bool CanRead => false;

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				if (RemotingConverter.Typed(value.GetType()))
					writer.WriteValue(value);
				else
					serializer.Serialize(writer, value, typeof(object));
			}

			public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();
		}

		// Marked methods of the class and, mapped to the class's implementation, of its interfaces.
		private static IEnumerable<MethodInfo> Marked(Type type, Type attribute)
		{
			var own = type.GetMethods().Where(m => m.IsDefined(attribute, true) && m.GetParameters().Length == 0);
			if (type.IsInterface)
				return own;
			return own.Concat(type.GetInterfaces().SelectMany(i =>
			{
				var map = type.GetInterfaceMap(i);
				return map.InterfaceMethods.Select((m, k) => m.IsDefined(attribute, true) ? map.TargetMethods[k] : null);
			}).Where(m => m != null)).Distinct();
		}
	}

	/// <summary>
	/// Custom-serialized types as their bytes; IPAddress as text; a [HasSurrogateType] object as its
	/// surrogate (a service is registered on the server first and its proxy sent); a service without
	/// surrogate as null. Reads values declared as interfaces or abstract classes into the type named
	/// by "$type" or else into their [ConstructClass] class. JSON values (JToken) go as they are.
	/// </summary>
	internal sealed class RemotingConverter : JsonConverter
	{
		public override bool CanConvert(Type type)
		{
			return typeof(JToken).IsAssignableFrom(type) || Serializer.Find(type) != null || typeof(IPAddress).IsAssignableFrom(type) || type.IsDefined(typeof(HasSurrogateTypeAttribute), false)
				|| typeof(RemotableService).IsAssignableFrom(type) || Typed(type) || type == typeof(object)
				|| ((type.IsInterface || type.IsAbstract) && !typeof(IEnumerable).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("System"));
		}

		internal static bool Typed(Type type)
		{
			return type.IsEnum || (type.IsPrimitive && type != typeof(bool)) || type == typeof(decimal);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value is JToken token)
			{
				token.WriteTo(writer);
				return;
			}
			// An enum or number keeps its type, so a value held as object comes back as it was sent.
			if (Typed(value.GetType()))
			{
				new JObject(new JProperty("$type", Wire.TypeName(value.GetType())),
					new JProperty("$value", value.GetType().IsEnum ? Convert.ToInt64(value) : value)).WriteTo(writer);
				return;
			}
			if (value.GetType() == typeof(object))
			{
				new JObject().WriteTo(writer);
				return;
			}
			var custom = Serializer.Find(value.GetType());
			var surrogate = value.GetType().GetCustomAttribute<HasSurrogateTypeAttribute>(false);
			if (custom != null)
				writer.WriteValue(custom.Item1(value));
			else if (value is IPAddress address)
				writer.WriteValue(address.ToString());
			else if (surrogate == null)
				writer.WriteNull();
			else
			{
				var server = (serializer.Context.Context as Connection)?.Server;
				if (value is RemotableService service && service.Transport == null && server != null)
					service.Register(server);
				var stand = Wire.ToSurrogate(value, surrogate.SurrogateType);
				if (stand is RemotableBase proxy && value is RemotableBase source)
					proxy.ContractID = source.ContractID;
				var json = JObject.FromObject(stand, serializer);
				json.AddFirst(new JProperty("$type", Wire.TypeName(stand.GetType())));
				json.WriteTo(writer);
			}
		}

		public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;
			if (typeof(JToken).IsAssignableFrom(type))
				return JToken.Load(reader);
			var custom = Serializer.Find(type);
			if (custom != null)
				return custom.Item2(type, Convert.FromBase64String((string)reader.Value));
			if (typeof(IPAddress).IsAssignableFrom(type))
				return IPAddress.Parse((string)reader.Value);
			var token = JToken.Load(reader);
			if (token is JObject boxed && boxed["$value"] != null)
			{
				var sent = Wire.Resolve((string)boxed["$type"]) ?? type;
				return sent.IsEnum ? Enum.ToObject(sent, (long)boxed["$value"]) : boxed["$value"].ToObject(sent);
			}
			if (Typed(type))
				return token.ToObject(type);
			if (!(token is JObject json))
				return token is JValue plain ? plain.Value : token.ToObject<object>(serializer);
			if (type == typeof(object) && json["$type"] == null)
				return json;
			var target = Wire.Resolve((string)json["$type"]);
			json.Remove("$type");
			// The sender's class is built only when it is a proxy or a construct class; any other
			// class gives way to the construct class of the declared type (a server object's
			// client-side snapshot).
			bool constructible = target != null && (typeof(RemotableBase).IsAssignableFrom(target) || target.IsDefined(typeof(ConstructClassAttribute), false));
			if (target == null || !type.IsAssignableFrom(target) || CanConvert(target) || (!constructible && ContractHelper.FindConstructClass(type) != null))
				target = ContractHelper.FindConstructClass(type);
			if (target == null && (type.IsInterface || type.IsAbstract))
				throw new JsonSerializationException("No class to construct for " + type.FullName + ".");
			return target == null ? null : json.ToObject(target, serializer);
		}
	}

	internal static class Dispatcher
	{
		/// <summary>
		/// Calls the public method of that name whose parameters take the arguments (count, then
		/// the callers' argument types), else the property of that name (get without arguments,
		/// set with one); a Task result is awaited and its result returned.
		/// </summary>
		internal static async Task<object> Invoke(Connection connection, object target, string name, JArray args, JArray types)
		{
			int n = args?.Count ?? 0;
			if (target is RemotableService service && service.Aliases.TryGetValue(name, out var member))
				name = member;
			var type = target.GetType();
			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name && Takes(m.GetParameters(), n))
				.OrderBy(m => m.GetParameters().Length).ToList();
			var method = methods.FirstOrDefault(m => m.GetParameters().Take(n).Select((p, i) => Fits(p.ParameterType, (string)types[i])).All(f => f))
				?? methods.FirstOrDefault();
			if (method == null)
			{
				var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
				method = n == 0 ? property?.GetGetMethod() : n == 1 ? property?.GetSetMethod() : null;
			}
			if (method == null)
				throw new MissingMethodException(type.FullName, name);
			var values = method.GetParameters().Select((p, i) => i < n ? connection.FromWire(args[i], p.ParameterType) : p.HasDefaultValue ? p.DefaultValue : Type.Missing).ToArray();
			var result = method.Invoke(target, values);
			if (result is Task task)
			{
				await task.ConfigureAwait(false);
				result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
			}
			return result;
		}

		private static bool Takes(ParameterInfo[] parameters, int count)
		{
			return count <= parameters.Length && parameters.Skip(count).All(p => p.IsOptional);
		}

		private static bool Fits(Type parameter, string argumentType)
		{
			if (argumentType == null)
				return !parameter.IsValueType || Nullable.GetUnderlyingType(parameter) != null;
			var argument = Wire.Resolve(argumentType);
			parameter = Nullable.GetUnderlyingType(parameter) ?? parameter;
			return argument == null || parameter.IsAssignableFrom(argument) || (Numeric(parameter) && Numeric(argument));
		}

		private static bool Numeric(Type type)
		{
			return type.IsPrimitive || type.IsEnum || type == typeof(decimal);
		}
	}
}
