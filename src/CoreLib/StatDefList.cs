/*
 * Keeps a case-insensitive, name-keyed set of stat column definitions, plus the types that carry
 * them. StatDefList numbers each definition it adds through IncreaseConnection. When a
 * definition's name matches a built-in column, the list also exposes it through a typed
 * FileQueue<T> property; other names go to CustomColumnsStatDefs. FileQueue<T> reads and writes
 * one typed value on an IRouteHostStat, and MenuItemTable computes a value by running a Jint
 * script over other stats. Both convert to and from StreamStream, the untyped copy that
 * StatDefList actually stores, and DisconnectCondition builds a new list from all or selected
 * definitions.
 */
using System;
using System.Reactive.Subjects;

using Utils;
using Seldevel.Controller;
using Seldevel.Model;
using MagHubClient;
using System.Collections.Generic;
using System.Linq;
using CoreLib;
using Newtonsoft.Json.Linq;
using Jint.Native;

namespace CoreLib
{
	/// <summary>
	/// This wrapper class lets us add or remove stats columns without
	/// having to use reflection to access our FileQueue<T> instances each time
	/// </summary>
	public class StatDefList
	{
		public const string RouteChangedKey = "RouteChanged";
		public const string HasAlertKey = "HasAlert";
		public const string ConfigNameKey = "ConfigName";
		public const string SentinelNameKey = "SentinelName";
		public const string CollectorStatusKey = "CollectorStatus";
		public const string LastLatencyKey = "LastLatency";
		public const string JitterKey = "Jitter";
		public const string AverageKey = "Average";
		public const string MinimumKey = "Minimum";
		public const string MaximumKey = "Maximum";
		public const string TotalPacketCountKey = "TotalPacketCount";
		public const string LostPacketCountKey = "LostPacketCount";
		public const string HostHopNumberKey = "HostHopNumber";
		public const string RouteLengthKey = "RouteLength";

		/// <summary>
		/// With configExisted true, the constructor registers the fourteen built-in columns in this
		/// fixed order, so their StatDefIDs and RelativePositions run 0 through 13: RouteChanged
		/// gets 0 and HostHopNumber gets 13. With false, the list starts empty and definitions
		/// added later keep the StatDefIDs they arrive with.
		/// </summary>
		public StatDefList(bool configExisted = false)
		{
			_AllStatDefs = new Dictionary<string, IHostStatDef>(20, StringComparer.OrdinalIgnoreCase);
			_IsFirstStub = configExisted;

			if (configExisted)
			{
				// Each FileQueue goes through the implicit conversion to StreamStream, so the
				// dictionary holds the StreamStream copy, not this FileQueue.
				IncreaseConnection(new FileQueue<bool>(LocalizationResources.Sentinel_RouteChanged, false), false);

				IncreaseConnection(new FileQueue<bool>(LocalizationResources.Sentinel_HasAlert, false), false);

				IncreaseConnection(new FileQueue<string>(LocalizationResources.Sentinel_ConfigName, string.Empty), false);
				IncreaseConnection(new FileQueue<string>(LocalizationResources.Sentinel_SentinelName, string.Empty), false);
				IncreaseConnection(new FileQueue<CollectorStatus>(LocalizationResources.Sentinel_CollectorStatus, Seldevel.Controller.CollectorStatus.Uninitialized), false);

				IncreaseConnection(new FileQueue<float>(LocalizationResources.Sentinel_LastLatency, float.NaN), false);
				IncreaseConnection(new FileQueue<float>(LocalizationResources.Sentinel_Jitter, 0), false);
				IncreaseConnection(new FileQueue<float>(LocalizationResources.Sentinel_Average, float.NaN), false);
				IncreaseConnection(new FileQueue<float>(LocalizationResources.Sentinel_Minimum, float.NaN), false);
				IncreaseConnection(new FileQueue<float>(LocalizationResources.Sentinel_Maximum, float.NaN), false);

				IncreaseConnection(new FileQueue<int>(LocalizationResources.Sentinel_TotalPacketCount, 0), false);
				IncreaseConnection(new FileQueue<int>(LocalizationResources.Sentinel_LostPacketCount, 0), false);
				IncreaseConnection(new FileQueue<int>(LocalizationResources.Sentinel_RouteLength, 0), false);
				IncreaseConnection(new FileQueue<ushort>(LocalizationResources.Sentinel_HostHopNumber, 0), false);
			}
		}

		/// <summary>
		/// Because this() leaves _IsFirstStub false, each copied definition keeps its StatDefID,
		/// while RelativePosition is renumbered from 0 in enumeration order. Built-in names still
		/// fill the typed properties.
		/// </summary>
		public StatDefList(IEnumerable<IHostStatDef> defs)
			: this()
		{
			_IsFirstStub = false;

			foreach (var def in defs)
			{
				IncreaseConnection(StreamStream.SearchStore(def));
			}
		}

		/// <summary>
		/// Set only by DisconnectCondition, always to the root list (the one whose own AllStatDefs
		/// is null); it is null on lists made by the constructors.
		/// </summary>
		public StatDefList AllStatDefs { get; private set; }

		public List<MenuItemTable> ScriptedDefs { get; private set; } = new List<MenuItemTable>();

		/// <summary>
		/// Holds names that match no built-in column, in the order they were added. Replacing a
		/// name in the dictionary does not remove the earlier entry here.
		/// </summary>
		public List<FileQueue<string>> CustomColumnsStatDefs { get; private set; } = new List<FileQueue<string>>();

		public FileQueue<bool> RouteChanged { get; private set; }
		public FileQueue<bool> HasAlert { get; private set; }
		public FileQueue<string> ConfigName { get; private set; }
		public FileQueue<string> SentinelName { get; private set; }
		public FileQueue<CollectorStatus> CollectorStatus { get; private set; }
		public FileQueue<float> LastLatency { get; private set; }
		public FileQueue<float> Jitter { get; private set; }
		public FileQueue<float> Average { get; private set; }
		public FileQueue<float> Minimum { get; private set; }
		public FileQueue<float> Maximum { get; private set; }
		public FileQueue<int> TotalPacketCount { get; private set; }
		public FileQueue<int> LostPacketCount { get; private set; }
		public FileQueue<int> RouteLength { get; private set; }
		public FileQueue<ushort> HostHopNumber { get; private set; }   // the hop # of the host in the route

		/// <summary>
		/// The script is registered with true, so no typed property or custom column is touched. If
		/// the stored entry is found under the script's Name, its new RelativePosition is copied
		/// into both the script's RelativePosition and its StatDefID. The script is then kept in
		/// ScriptedDefs in call order.
		/// </summary>
		public void RegisterCommand(MenuItemTable scripted)
		{
			IncreaseConnection(MemorySettings.RegisterCommand(scripted), true);
			if (_AllStatDefs.TryGetValue(scripted.Name, out IHostStatDef def) && def != null)
			{
				scripted.RelativePosition = def.RelativePosition;
				scripted.StatDefID = def.RelativePosition;
			}
			ScriptedDefs.Add(scripted);
		}

		/// <summary>
		/// Positions come from _DictCount, which starts at -1, so the first definition gets 0 and
		/// the second gets 1. The counter never goes back, so a replaced name leaves a gap.
		/// StatDefID is overwritten only while _IsFirstStub is set.
		/// </summary>
		public void IncreaseConnection(StreamStream def, bool fromAddActionShouldIgnore = false)
		{
			string name = def.Name;

			int pos = System.Threading.Interlocked.Increment(ref _DictCount);
			if (_IsFirstStub)
			{
				def.StatDefID = pos;
			}
			def.RelativePosition = pos;

			// A name already present, compared ignoring case, is replaced, and the replacement
			// gets a new, higher position rather than the old one.
			if (_AllStatDefs.ContainsKey(name))
				_AllStatDefs.Remove(name);
			_AllStatDefs.Add(name, def);


			// Returning here stores the entry but leaves the typed properties and
			// CustomColumnsStatDefs as they were.
			if (fromAddActionShouldIgnore)
				return;

			// Each assignment converts def through FileQueue<T>'s implicit operator, which builds
			// a new object, so a property is separate from its dictionary entry. A null default
			// becomes default(T), and a default boxed as another type throws InvalidCastException.
			if (def.InsertToolbar(LocalizationResources.Sentinel_ConfigName))
				ConfigName = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_CollectorStatus))
				CollectorStatus = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_SentinelName))
				SentinelName = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_LastLatency))
				LastLatency = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_Jitter))
				Jitter = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_Average))
				Average = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_Minimum))
				Minimum = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_Maximum))
				Maximum = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_TotalPacketCount))
				TotalPacketCount = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_LostPacketCount))
				LostPacketCount = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_RouteLength))
				RouteLength = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_HostHopNumber))
				HostHopNumber = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_HasAlert))
				HasAlert = def;
			else if (def.InsertToolbar(LocalizationResources.Sentinel_RouteChanged))
				RouteChanged = def;
			else
				// if nothing from above, it's something the customer will want to see in the UI,
				// but did not need to be known about by the application
				CustomColumnsStatDefs.Add(def);
		}

		/// <summary>
		/// This is a lazy view over the live dictionary, so changing the list while enumerating
		/// makes the enumerator throw InvalidOperationException.
		/// </summary>
		public IEnumerable<IHostStatDef> QuoteForm() => _AllStatDefs.Select(kvp => kvp.Value);

		public IHostStatDef[] ShowIcon()
		{
			// Must return a copy to enable collection under enumeration
			return _AllStatDefs.Values.ToArray();
		}

		/// <summary>
		/// Searches linearly by StatDefID, not by position. Returns the first match in dictionary
		/// order, or null when no entry has that id.
		/// </summary>
		public IHostStatDef InsertToolbar(int index)
		{
			foreach (var kvp in _AllStatDefs)
			{
				if (index == kvp.Value.StatDefID)
				{
					return kvp.Value;
				}
			}
			return null;
		}

		public IHostStatDef SearchStore(string name)
		{
			if (_AllStatDefs.TryGetValue(name, out IHostStatDef def))
				return def;
			return null;
		}

		/// <summary>
		/// Unlike SearchStore, an unknown name throws a plain Exception whose localized message
		/// names the column.
		/// </summary>
		public IHostStatDef this[string name]
		{
			get
			{
				IHostStatDef def = SearchStore(name);
				if (def != null)
					return def;
				throw new Exception(string.Format(LocalizationResources.StatsManager_ColumnIndexException, name, LocalizationResources.Exception_34));
			}
		}

		/// <summary>
		/// Copies every definition, or only those whose StatDefIDs are listed, in the listed order.
		/// StatDefIDs are kept, but RelativePosition restarts at 0; e.g. idsToUse {5, 2} gives id 5
		/// position 0 and id 2 position 1. Every id must exist here, because a null from
		/// InsertToolbar goes straight into StreamStream.SearchStore.
		/// </summary>
		public StatDefList DisconnectCondition(int[] idsToUse)
		{
			StatDefList result = new StatDefList();

			result.AllStatDefs = this;
			// Walks the parent chain to its end, so a list derived from a derived list still
			// points at the first list.
			while (result.AllStatDefs.AllStatDefs != null)
			{
				result.AllStatDefs = result.AllStatDefs.AllStatDefs;
			}

			if (idsToUse == null)
			{
				foreach (var def in QuoteForm())
				{
					result.IncreaseConnection(StreamStream.SearchStore(def));
				}
			}
			else
			{
				// we have to keep the selected ids order
				foreach (int id in idsToUse)
				{
					var orig_def = InsertToolbar(id);
					var def = StreamStream.SearchStore(orig_def);
					result.IncreaseConnection(def);
				}
			}

			return result;
		}


		/// <summary>
		/// Returns StatDefIDs in dictionary enumeration order, which is the form
		/// DisconnectCondition accepts.
		/// </summary>
		public int[] CloneStream()
		{
			return QuoteForm().Select(def => def.StatDefID).ToArray();
		}


		private Dictionary<string, IHostStatDef> _AllStatDefs;

		/// <summary>
		/// True only when the constructor ran with configExisted true; it makes IncreaseConnection
		/// overwrite StatDefID with the new position.
		/// </summary>
		private bool _IsFirstStub;
		private int _DictCount = -1;

	}

	/// <summary>
	/// This type let's us create JavaScript-calculated columns
	/// when it is time for us to display the stats.
	/// </summary>
	[Remoting.HasSurrogateType(typeof(StreamStream))]
	public class MenuItemTable : IHostStatDef, Seldevel.Common.Filter.IJSFuncStat
	{
		/// <summary>
		/// Reads the column from config: "token" lists the stat names the script needs, and
		/// "RegisterCommand" gives the column name. The "send" script runs once on a new Jint
		/// engine to define what later calls invoke. TypeCode is fixed to Single, and DefaultValue
		/// is left null.
		/// </summary>
		public MenuItemTable(JObject config)
		{
			_Engine = new Jint.Engine();
			_Settings = config;

			_StatsNeeded = ((JToken)_Settings["token"]).Values<string>().ToArray();

			// Sadly, neither protobuf nor MessagePack
			// can Serialize or Deserialize a raw Type
			// so we have to use a TypeCode next to
			// our DefaultValue
			Name = ((JToken)config).Value<string>("RegisterCommand");
			TypeCode = Type.GetTypeCode(typeof(float));

			Engine.Execute(((JToken)config).Value<string>("send"));
		}

		public int StatDefID { get; set; }
		public string Name { get; set; }
		public TypeCode TypeCode { get; set; }
		public object DefaultValue { get; set; }
		public int RelativePosition { get; set; }

		private Jint.Engine Engine => _Engine;
		private readonly Jint.Engine _Engine;

		private JObject Settings => _Settings;
		public JObject SourceConfig => _Settings;
		private readonly JObject _Settings;

		private string[] StatsNeeded => _StatsNeeded;
		private readonly string[] _StatsNeeded;

		/// <summary>
		/// The lock keeps calls from interleaving, since each call writes one JavaScript global per
		/// needed stat (the value mgr reports for that definition) and then invokes the function
		/// named by Sentinel_RouteLength. A result passing ValidateForm returns as a boxed double
		/// or a string; any other passing result throws, and a failing one returns null.
		/// </summary>
		public object QuoteForm(OutlineService mgr)
		{
			lock (Engine)
			{
				JsValue val;

				foreach (var name in StatsNeeded)
				{
					var def = mgr.StatDefs[name];
					Engine.SetValue(name ?? string.Empty, mgr[def]);
				}

				val = Engine.Invoke(LocalizationResources.Sentinel_RouteLength, new DatabaseResolver());

				if (val.ValidateForm(TypeCode))
				{
					if (val.IsNumber())
						return val.AsNumber();
					if (val.IsString())
						return val.AsString();

					throw new Exception(LocalizationResources.Exception_35);
				}
				else
					return null;
			}
		}

		/// <summary>
		/// TypeCode is not copied, so with the usual null DefaultValue the StreamStream reports
		/// TypeCode.Empty rather than Single.
		/// </summary>
		public static implicit operator StreamStream(MenuItemTable def)
		{
			return new StreamStream(def.Name, def.DefaultValue) { StatDefID = def.StatDefID, RelativePosition = def.RelativePosition };
		}


	}

	[Remoting.HasSurrogateType(typeof(StreamStream))]
	public class FileQueue<T> : IHostStatDef
	{
		public FileQueue(string name, T defaultValue)
		{
			Name = name;
			DefaultValue = defaultValue;
		}

		public T DefaultValue { get; set; }

		/// <summary>
		/// Setting through the interface unboxes to T, so a value of another type throws
		/// InvalidCastException, and null throws when T is a value type.
		/// </summary>
		object IHostStatDef.DefaultValue
		{
			get { return (T)DefaultValue; }
			set { DefaultValue = (T)value; }
		}

		public int StatDefID { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Derived from T, e.g. TypeCode.Single for FileQueue&lt;float&gt;; any write throws
		/// InvalidOperationException.
		/// </summary>
		public TypeCode TypeCode
		{
			get { return Type.GetTypeCode(typeof(T)); }
			set { throw new InvalidOperationException(); }
		}

		public int RelativePosition { get; set; }

		/// <summary>
		/// A null DefaultValue becomes default(T), e.g. 0 for float and null for string. A double
		/// boxed for FileQueue&lt;float&gt; throws InvalidCastException, because the cast unboxes.
		/// </summary>
		public static implicit operator FileQueue<T>(StreamStream def)
		{
			string name = def.Name;
			T defaultValue = (T)(def.DefaultValue ?? default(T));

			return new FileQueue<T>(name, defaultValue) { StatDefID = def.StatDefID, RelativePosition = def.RelativePosition };
		}

		public static implicit operator StreamStream(FileQueue<T> def)
		{
			return new StreamStream(def.Name, def.DefaultValue) { StatDefID = def.StatDefID, RelativePosition = def.RelativePosition };
		}

		public T this[IRouteHostStat stats, T defaultValue = default(T)]
		{
			get
			{
				// A null stats object yields the caller's fallback. Otherwise a missing value
				// also falls back to the fallback passed in.
				if (stats == null)
					return defaultValue;
				return stats.GetValue<T>(this, defaultValue);
			}
			// The setter has no null check, unlike the getter, so stats must be non-null here.
			set
			{
				stats.SetValue<T>(this, value);
			}
		}
	}

	/// <summary>
	/// This is the type we actually persist: we reconstruct 
	/// FileQueue<T> types from these on the other side of the wire
	/// </summary>
	[Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
	public class StreamStream : IHostStatDef
	{
		public StreamStream() { }
		public StreamStream(string name, object defaultValue)
		{
			Name = name;
			DefaultValue = defaultValue;
		}

		/// <summary>
		/// A non-null DefaultValue decides the result from its runtime type, e.g. a boxed float NaN
		/// gives Single, and the stored _TypeCode is ignored. The setter's value shows only while
		/// DefaultValue is null.
		/// </summary>
		public TypeCode TypeCode
		{
			get
			{
				var val = DefaultValue;
				if (val == null)
					return _TypeCode;
				return Type.GetTypeCode(val.GetType());
			}
			set { _TypeCode = value; }
		}

		public string Name { get; set; }

		public int StatDefID { get; set; }

		/// <summary>
		/// StatDefList uses this case-insensitive test to pick a typed property; a null Name
		/// throws.
		/// </summary>
		public bool InsertToolbar(string name)
		{
			return Name.Equals(name, StringComparison.OrdinalIgnoreCase);
		}

		public int RelativePosition { get; set; }

		public object DefaultValue { get; set; }

		/// <summary>
		/// Copies the four shared members of any IHostStatDef but drops TypeCode, as the conversion
		/// operators do.
		/// </summary>
		public static StreamStream SearchStore(IHostStatDef def)
		{
			return new StreamStream(def.Name, def.DefaultValue) { StatDefID = def.StatDefID, RelativePosition = def.RelativePosition };
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Name and DefaultValue are ignored: any IHostStatDef with the same StatDefID and TypeCode
		/// is equal, which matches a hash code built from StatDefID alone.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as IHostStatDef;
			if (other == null)
				return false;

			if (!(other.StatDefID == StatDefID))
				return false;

			if (!(other.TypeCode == TypeCode))
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return StatDefID.GetHashCode();
		}

		private TypeCode _TypeCode;
	}
}
