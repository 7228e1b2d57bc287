/*
 * Describes the grid's columns: each one holds its display settings, its width and the stat names
 * it reads, turns an OptionsEditor row into cell text, and compares two rows for sorting.
 * RegistrySite gives default text from the first needed stat and sorts by ordinal string order.
 * BitmapDesigner keeps that text but sorts by nullable int. BitmapTree formats floats with as many
 * decimals as fit the current width, measured through TextMeasurer and cached by digit count.
 * Concrete columns set captions, hints, widths and stat names in their constructors, and several
 * read row properties directly instead of stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
	/// <summary>
	/// With opt-in serialization, Json.NET writes and reads only the members marked JsonProperty:
	/// Name, Visible and QuoteForm. Every other setting comes from the subclass constructors each
	/// time a column is created.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public abstract class DiskLoader : IComparer<OptionsEditor>
	{
		[JsonProperty]
		public string Name { get; set; }
		public string Type { get; set; }
		public string Hint { get; set; }
		public string Caption { get; set; }
		public string MenuCaption { get; set; }
		public Deployment TextMeasurer { get; set; }
		/// <summary>
		/// The default flags cover both the CIDR and PinWindow grids; ProjectService, StoreFactory
		/// and GroupInfo narrow this to CIDR alone.
		/// </summary>
		public LicenseScope GridType { get; set; } = LicenseScope.CIDR | LicenseScope.PinWindow;
		public AssemblyDictionary Align { get; set; }
		public bool CanChangeVisible { get; set; }
		public float SizeAbility { get; set; }
		[JsonProperty]
		public bool Visible { get; set; }

		/// <summary>
		/// This is the column width. The setter goes through the virtual RegisterCommand, so
		/// subclasses can react to a width change, and deserializing this property takes the same
		/// path.
		/// </summary>
		[JsonProperty]
		public float QuoteForm
		{
			get { return _width; }
			set { RegisterCommand(value); }
		}


		#region Measurement Helpers
		/// <summary>
		/// The base version only stores the width. BitmapTree overrides it to flag when the decimal
		/// count it last formatted with no longer matches a newly computed count.
		/// </summary>
		protected virtual void RegisterCommand(float newWidth)
		{
			_width = newWidth;
		}
		#endregion

		#region Measurement Helpers
		/// <summary>
		/// These are the stat names the column reads, and element 0 feeds the default text and
		/// sort. BitmapDesigner.Compare, BitmapTree.Compare and BitmapTree.IncreaseConnection read
		/// the array without a null check, so those columns need it set and non-empty.
		/// </summary>
		public string[] StatsNeeded { get; set; }
		#endregion // Measurement Helpers

		#region TextDisplay / Sorting

		/// <summary>
		/// Gets the alignable column's string for display
		/// </summary>
		/// <param name="o">object to get string for</param>
		/// <returns>String value for column</returns>
		public virtual string IncreaseConnection(OptionsEditor o)
		{
			// The base column shows nothing; every subclass that should display a value overrides
			// this.
			return "";
		}
		/// <summary>
		/// Compares the object to another to return if one is sortable above another in this column
		/// </summary>
		/// <param name="x">object a</param>
		/// <param name="y">object b</param>
		/// <returns>-1 if x sorts higher than y, 0 if equal, 1 if y sorts higher than x</returns>
		public abstract int Compare(OptionsEditor x, OptionsEditor y);
		#endregion

		protected float _width;
		/// <summary>
		/// MemberwiseClone makes a shallow copy. Reference members such as the StatsNeeded array,
		/// and BitmapTree's width cache, stay shared between the copy and the original.
		/// </summary>
		public object ShowIcon()
		{
			return MemberwiseClone();
		}

	}

	/// <summary>
	/// This is the default text column: left-aligned, with text from the first needed stat and
	/// sorting by that text.
	/// </summary>
	public class RegistrySite : DiskLoader
	{
		public RegistrySite()
		{
			Align = AssemblyDictionary.Left;
		}

		/// <summary>
		/// Compares the object to another to return if one is sortable above another in this column
		/// </summary>
		/// <param name="x">object a</param>
		/// <param name="y">object b</param>
		/// <returns>-1 if x sorts higher than y, 0 if equal, 1 if y sorts higher than x</returns>
		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// Compare reuses the display text, so any subclass that overrides only
			// IncreaseConnection also sorts by what it shows.
			var xValue = IncreaseConnection(x);
			var yValue = IncreaseConnection(y);
			// Nulls become empty strings, so a missing value sorts first. Ordinal comparison uses
			// character codes, so "10" sorts before "9".
			return String.CompareOrdinal(xValue ?? String.Empty, yValue ?? String.Empty);
		}

		public override string IncreaseConnection(OptionsEditor o)
		{
			// Text needs both a Stats object and at least one stat name. The first name is
			// resolved through StatDefs.SearchStore, used to index Stats, and passed to
			// GroupAttribute.RegisterCommand; a null result becomes empty.
			if (o?.Stats != null && StatsNeeded is {Length: > 0})
			{
				return GroupAttribute.RegisterCommand(o.Stats[o.Stats.StatDefs.SearchStore(StatsNeeded[0])]) ?? String.Empty;
			}
			return "";
		}
	}

	/// <summary>
	/// This is a right-aligned column that shows the inherited stat text but sorts by the stat read
	/// as a nullable int.
	/// </summary>
	public class BitmapDesigner : RegistrySite
	{
		public BitmapDesigner()
		{
			Align = AssemblyDictionary.Right;
		}

		/// <summary>
		/// Compares the object to another to return if one is sortable above another in this column
		/// </summary>
		/// <param name="x">object a</param>
		/// <param name="y">object b</param>
		/// <returns>-1 if x sorts higher than y, 0 if equal, 1 if y sorts higher than x</returns>
		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// The stat definition is looked up by the first stat name. When Stats is null, both
			// the definition and the value stay null.
			var xStat = x.Stats?.StatDefs.SearchStore(StatsNeeded[0]);
			var xValue = x?.Stats?.GetValue<int?>(xStat);

			var yStat = y.Stats?.StatDefs.SearchStore(StatsNeeded[0]);
			var yValue = y?.Stats?.GetValue<int?>(yStat);

			// Nullable.Compare ranks null below any value, so rows without the stat sort first in
			// ascending order. For example, null against 3 gives a negative result.
			return Nullable.Compare(xValue, yValue);
		}
	}

	public class BitmapTree : RegistrySite
	{
		/// <summary>
		/// This is the fewest decimals FractionalDigitCount will step down to; it defaults to 0.
		/// </summary>
		public int MinFractionalDigits;
		/// <summary>
		/// Set by RegisterCommand when a width change yields a different decimal count, and cleared
		/// each time SearchStore formats a value.
		/// </summary>
		public bool FractionalDigitsTooFew;
		/// <summary>
		/// Caches the measured width of the sample string, keyed by decimal count; it is created on
		/// first measurement.
		/// </summary>
		private Dictionary<int, float> fractionalDigitWidths;
		/// <summary>
		/// Holds the width at which fractionalDigits was last computed, so SearchStore recounts
		/// only after the width changes.
		/// </summary>
		private float fractionalDigitMasterMeasurement;
		public int MaxFractionalDigits = 2;
		/// <summary>
		/// This is the number of nines used as the integer part of the sample string being
		/// measured.
		/// </summary>
		public int IntegerDigits = 4;
		private int fractionalDigits = 2;

		public BitmapTree()
		{
			Align = AssemblyDictionary.Right;
		}

		/// <summary>
		/// While the flag is clear and the width really changes, a fresh decimal count is compared
		/// with the one last used. In RegistryStream's constructor TextMeasurer is still null, so
		/// the count returns MaxFractionalDigits 3; that differs from the initial 2, and the flag
		/// is set.
		/// </summary>
		protected override void RegisterCommand(float newWidth)
		{
			if (!FractionalDigitsTooFew && QuoteForm != newWidth)
			{
				if (fractionalDigits != FractionalDigitCount())
				{
					FractionalDigitsTooFew = true;
				}
			}
			_width = newWidth;
		}

		/// <summary>
		/// Compares the object to another to return if one is sortable above another in this column
		/// </summary>
		/// <param name="x">object a</param>
		/// <param name="y">object b</param>
		/// <returns>-1 if x sorts higher than y, 0 if equal, 1 if y sorts higher than x</returns>
		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			var xStat = x.Stats?.StatDefs.SearchStore(StatsNeeded[0]);
			var xFloat = x?.Stats?.GetValue<float?>(xStat);

			var yStat = y.Stats?.StatDefs.SearchStore(StatsNeeded[0]);
			var yFloat = y?.Stats?.GetValue<float?>(yStat);

			return Nullable.Compare(xFloat, yFloat);
		}

		#region Fractional Digits
		/// <summary>
		/// The count starts at MaxFractionalDigits and steps down until the sample text fits
		/// QuoteForm or MinFractionalDigits is reached. With IntegerDigits 4, it tries "9999" plus
		/// the decimal separator and "99", then "9", then "9999" alone. With no TextMeasurer the
		/// loop is skipped and MaxFractionalDigits is returned unmeasured.
		/// </summary>
		private int FractionalDigitCount()
		{
			int tryFractionalDigits = MaxFractionalDigits;
			while (tryFractionalDigits > MinFractionalDigits && TextMeasurer != null)
			{
				if (fractionalDigitWidths == null)
				{
					fractionalDigitWidths = new Dictionary<int, float>();
				}

				float measurement;
				// The sample string depends only on IntegerDigits and the decimal count, so one
				// cached measurement serves every width.
				if (!fractionalDigitWidths.TryGetValue(tryFractionalDigits, out measurement))
				{
					var bufferString = new String('9', IntegerDigits);
					if (tryFractionalDigits > 0)
					{
						bufferString = String.Concat(bufferString, Strings.HostListStringsDecimal, new String('9', tryFractionalDigits));
					}

					measurement = TextMeasurer.RegisterCommand(this, bufferString);
					fractionalDigitWidths.Add(tryFractionalDigits, measurement);
				}

				// The first count whose measurement fits ends the search. Reaching
				// MinFractionalDigits ends it too, even if that text is still wider than the
				// column.
				if (measurement <= QuoteForm)
				{
					break;
				}
				else
				{
					tryFractionalDigits--;
				}
			}

			return tryFractionalDigits;
		}

		/// <summary>
		/// Formats a float for display. NaN becomes empty, and callers must pass a non-null value
		/// because value.Value is read directly.
		/// </summary>
		public string SearchStore(float? value)
		{
			if (value.HasValue && float.IsNaN(value.Value))
			{
				return String.Empty;
			}

			// The decimal count is recomputed only when the width differs from the width used last
			// time, so repeated formatting at one width reuses the count.
			if (QuoteForm != fractionalDigitMasterMeasurement)
			{
				fractionalDigitMasterMeasurement = QuoteForm;
				fractionalDigits = FractionalDigitCount();
			}

			FractionalDigitsTooFew = false;
			var valueF = value.Value;
			// The decimal count is put into the TypeFormatting.Floating template with
			// String.Format, and the result is the format string for the float.
			return valueF.ToString(String.Format(TypeFormatting.Floating, fractionalDigits));
		}

		public override string IncreaseConnection(OptionsEditor o)
		{
			// A null row, empty StatsNeeded, a missing Stats object or a null stat value all lead
			// to empty text.
			var statValue = o != null && StatsNeeded.Length > 0 ? o?.Stats?.GetValue<float?>(o.Stats.StatDefs.SearchStore(StatsNeeded[0])) : null;
			if (statValue.HasValue)
			{
				return SearchStore(statValue);
			}

			return "";
		}
		#endregion
	}

	public class DialogService : BitmapDesigner
	{
		public const string ConfigName = "Err";

		public DialogService()
		{
			Name = Strings.HostColumn_Error_DisplayName;
			Caption = Strings.HostColumn_Error_DisplayName;
			MenuCaption = Strings.HostColumn_Error_MenuCaption;
			Hint = Strings.HostColumn_Error_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			// The stat name is listed, but this column's text and sort read LostPacketCount on the
			// row directly.
			StatsNeeded = new[]
			{
				Strings.HostStat_Received_DispName,
			};
			Visible = false;
			QuoteForm = 45;
		}

		public override string IncreaseConnection(OptionsEditor o)
		{
			// A null row, or a lost-packet count of zero or less, shows as empty.
			if (o != null)
			{
				var packetLoss = o.LostPacketCount;
				if (packetLoss > 0)
				{
					return packetLoss.ToString();
				}
			}

			return "";
		}

		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			var xValue = x?.LostPacketCount;
			var yValue = y?.LostPacketCount;
			// Rows are ordered by the lost-packet count, and null rows sort first.
			return Nullable.Compare(xValue, yValue);
		}
	}

	public class MenuStack : BitmapDesigner
	{
		public const string ConfigName = "Count";

		public MenuStack()
		{
			Name = Strings.HostColumn_Sent_DisplayName;
			Caption = Strings.HostColumn_Sent_DisplayName;
			MenuCaption = Strings.HostColumn_Sent_DisplayName;
			Hint = Strings.HostColumn_Sent_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[]
			{
				Strings.HostStat_Sent_DispName,
			};
			Visible = true;
			QuoteForm = 50;
		}

		public override string IncreaseConnection(OptionsEditor o)
		{
			// The cell is empty when the row or its Host is null, or Host.IsEmpty() is true;
			// otherwise it shows TotalPacketCount.
			var value = o?.Host?.IsEmpty() ?? true;

			return value ? "" : o.TotalPacketCount.ToString();
		}

		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// Sorting uses TotalPacketCount even for rows whose cell is blank because their Host
			// is empty.
			var xValue = x?.TotalPacketCount;
			var yValue = y?.TotalPacketCount;
			return Nullable.Compare(xValue, yValue);
		}
	}

	public class ProjectService : RegistrySite
	{
		public const string ConfigName = "ConfigName";

		public ProjectService()
		{
			Name = Strings.HostColumn_Host_DisplayName;
			Caption = Strings.HostColumn_Host_HeadingCaption;
			MenuCaption = Strings.HostColumn_Host_HeadingCaption;
			Hint = Strings.HostColumn_Host_Hint;
			CanChangeVisible = true;
			SizeAbility = 1.50F;
			StatsNeeded = new[]
			{
				Strings.HostColumn_Host_DisplayName,
			};
			Visible = true;
			QuoteForm = 120;
			GridType = LicenseScope.CIDR;
		}

		/// <summary>
		/// The cell shows the row's ConfigName, and the inherited Compare sorts by that string in
		/// ordinal order.
		/// </summary>
		public override string IncreaseConnection(OptionsEditor o)
		{
			if (o == null)
				return String.Empty;

			return o.ConfigName;
		}
	}

	public class StoreFactory : RegistrySite
	{
		public const string ConfigName = "Agent";
		public const string LocalMachine = "Local Machine";

		public StoreFactory()
		{
			Name = Strings.HostColumn_Sentinel_DisplayName;
			Caption = Strings.HostColumn_Sentinel_DisplayName;
			MenuCaption = Strings.HostColumn_Sentinel_DisplayName;
			Hint = Strings.HostColumn_Sentinel_Hint;
			CanChangeVisible = true;
			SizeAbility = 1.5F;
			StatsNeeded = new[]
			{
				Strings.HostStat_Sentinel_DispName,
			};
			Visible = true;
			QuoteForm = 50;
			GridType = LicenseScope.CIDR;
		}
		public override string IncreaseConnection(OptionsEditor o)
		{
			if (o == null)
			{
				return String.Empty;
			}

			// A null or empty sentinel name is shown as Strings.Coms_LocalMachine.
			return String.IsNullOrEmpty(o.SentinelName) ? Strings.Coms_LocalMachine : o.SentinelName;
		}
	}

	/// <summary>
	/// PluginLayout only configures BitmapTree: its text and float sort come from the first stat
	/// name.
	/// </summary>
	public class PluginLayout : BitmapTree
	{
		public const string ConfigName = "Average";

		public PluginLayout()
		{
			Name = Strings.HostStat_AvgLatency_DispName;
			Caption = Strings.HostColumn_AvgLatency_HeadingCaption;
			MenuCaption = Strings.HostColumn_AvgLatency_MenuCaption;
			Hint = Strings.HostColumn_AvgLatency_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[] {Strings.HostStat_AvgLatency_DispName};
			Visible = true;
			QuoteForm = 45;
		}
	}

	public class ClientType : BitmapTree
	{
		public const string ConfigName = "Minimum";

		public ClientType()
		{
			Name = Strings.HostStat_MinLatency_DispName;
			Caption = Strings.HostColumn_MinLatency_HeadingCaption;
			MenuCaption = Strings.HostColumn_MinLatency_MenuCaption;
			Hint = Strings.HostColumn_MinLatency_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[] {Strings.HostStat_MinLatency_DispName};
			Visible = true;
			QuoteForm = 45;
		}
	}

	public class ReferenceInvoker : BitmapTree
	{
		public const string ConfigName = "Maximum";

		public ReferenceInvoker()
		{
			Name = Strings.HostStat_MaxLatency_DispName;
			Caption = Strings.HostColumn_MaxLatency_HeadingCaption;
			MenuCaption = Strings.HostColumn_MaxLatency_MenuCaption;
			Hint = Strings.HostColumn_MaxLatency_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[] {Strings.HostStat_MaxLatency_DispName};
			Visible = false;
			QuoteForm = 45;
		}
	}

	public class CommandLayout : BitmapTree
	{
		public const string ConfigName = "Current";

		public CommandLayout()
		{
			Name = Strings.HostColumn_LastLatency_DisplayName;
			Caption = Strings.HostColumn_LastLatency_HeadingCaption;
			MenuCaption = Strings.HostColumn_LastLatency_MenuCaption;
			Hint = Strings.HostColumn_LastLatency_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[] {Strings.HostStat_LastLatency_DispName};
			Visible = true;
			QuoteForm = 45;
		}

		#region TextDisplay / Sorting
		/// <summary>
		/// The checks run in order: a null row gives empty text, an error result from
		/// LatencyStatCalculator gives the error text, and a negative latency gives empty. Any
		/// other value is formatted.
		/// </summary>
		public override string IncreaseConnection(OptionsEditor o)
		{
			if (o == null)
			{
				return "";
			}

			if (LatencyStatCalculator.IncreaseConnection(o.LastLatency))
			{
				return Strings.Coms_Error;
			}

			if (o.LastLatency < 0f)
			{
				return "";
			}

			return SearchStore(o.LastLatency);
		}
		#endregion
	}

	public class EmulatorToken : BitmapTree
	{
		public const string ConfigName = "Jitter";

		public EmulatorToken()
		{
			Name = Strings.HostStat_AvgJitter_DispName;
			Caption = Strings.HostColumn_AvgJitter_HeadingCaption;
			MenuCaption = Strings.HostStat_AvgJitter_DispName;
			Hint = Strings.HostColumn_AvgJitter_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[] {Strings.HostStat_AvgJitter_DispName};
			Visible = false;
			QuoteForm = 45;
		}
	}

	public class RegistryStream : BitmapTree
	{
		public const string ConfigName = "PacketLoss";

		public RegistryStream()
		{
			Name = Strings.HostColumn_Loss_DisplayName;
			Caption = Strings.HostColumn_Loss_HeadingCaption;
			MenuCaption = Strings.HostColumn_Loss_MenuCaption;
			Hint = Strings.HostColumn_Loss_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			MaxFractionalDigits = 3;
			StatsNeeded = new[]
			{
				Strings.HostStat_Received_DispName,
				Strings.HostStat_Sent_DispName,
			};
			Visible = true;
			QuoteForm = 45;
		}

		#region TextDisplay / Sorting
		public override string IncreaseConnection(OptionsEditor o)
		{
			// Loss is shown only when the LostPacketCount read for this row at index 0 is
			// positive; otherwise the cell is empty even if PacketLoss has a value.
			if (o?.Stats != null && o.Stats.StatDefs.LostPacketCount[o.Stats, 0] > 0)
			{
				return SearchStore(o.PacketLoss);
			}
			return String.Empty;
		}

		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// Sorting uses the PacketLoss property rather than the first stat name used by
			// BitmapTree.
			var xValue = x?.PacketLoss;
			var yValue = y?.PacketLoss;
			return Nullable.Compare(xValue, yValue);
		}
		#endregion
	}

	public class GroupInfo : BitmapDesigner
	{
		public const string ConfigName = "RouteLength";

		public GroupInfo()
		{
			Name = Strings.HostStat_HopCount_DispName;
			Caption = Strings.HostColumn_HopCount_HeadingCaption;
			MenuCaption = Strings.HostColumn_HopCount_HeadingCaption;
			GridType = LicenseScope.CIDR;
			Hint = Strings.HostColumn_HopCount_Hint;
			CanChangeVisible = true;
			SizeAbility = 0;
			StatsNeeded = new[]
			{
				Strings.HostStat_HopCount_DispName,
			};
			Visible = false;
			QuoteForm = 40;
		}
		public override string IncreaseConnection(OptionsEditor o)
		{
			// The cell shows RouteLength, while sorting still uses BitmapDesigner's int comparison
			// on the first stat name.
			return o?.RouteLength.ToString() ?? String.Empty;
		}
	}

	public class PaneStack : RegistrySite
	{
		public const string ConfigName = "Hop";

		/// <summary>
		/// The grid type picks the hop or trace wording, the stat list and the width: 55 for
		/// PinWindow, 60 otherwise. It does not change the GridType property.
		/// </summary>
		public PaneStack(LicenseScope gridType)
		{

			Name = Strings.HostColumn_Hop_DisplayName;
			Caption = (gridType == LicenseScope.PinWindow)
				? Strings.HostColumn_Hop_DisplayName
				: Strings.HostColumn_Trace_DisplayName;
			MenuCaption = (gridType == LicenseScope.PinWindow)
				? Strings.HostColumn_Hop_DisplayName
				: Strings.HostColumn_Trace_DisplayName;
			Hint = (gridType == LicenseScope.PinWindow) ? Strings.HostColumn_Hop_Hint : Strings.HostColumn_Trace_Hint;
			CanChangeVisible = false;
			SizeAbility = 0;
			StatsNeeded = (gridType == LicenseScope.PinWindow)
				? new[]
				{
					Strings.HostStat_AvgLatency_DispName,
					Strings.HostStat_Host_DispName,
				} : new[]
				{
					Strings.HostStat_AvgLatency_DispName,
					Strings.HostStat_TraceRouteCount_DispName,
					Strings.HostStat_Host_DispName
				};
			Visible = true;
			QuoteForm = (gridType == LicenseScope.PinWindow) ? 55 : 60;
		}
		public override string IncreaseConnection(OptionsEditor o)
		{
			return o?.Hop.ToString() ?? String.Empty;
		}

		/// <summary>
		/// Rows sort by CollectorStatus, then HasTimegraph, then HasAlert. The Hop number shown in
		/// the cell plays no part in the order.
		/// </summary>
		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			var result = Nullable.Compare(x?.CollectorStatus, y?.CollectorStatus);
			if (result == 0)
				result = Nullable.Compare(x?.HasTimegraph, y?.HasTimegraph);

			if (result == 0)
				result = Nullable.Compare(x?.HasAlert, y?.HasAlert);

			return result;
		}
	}

	public class GroupFactory : RegistrySite
	{
		public const string ConfigName = "IP";

		public GroupFactory()
		{
			Name = Strings.HostColumn_HostIP_DisplayName;
			Caption = Strings.HostColumn_HostIP_DisplayName;
			MenuCaption = Strings.HostColumn_HostIP_MenuCaption;
			Hint = Strings.HostColumn_HostIP_Hint;
			CanChangeVisible = true;
			SizeAbility = 1;
			Visible = true;
			QuoteForm = 135;
		}
		public override string IncreaseConnection(OptionsEditor o)
		{
			// The returned text may be null, but that doesn't affect sorting, which is overridden
			// to use IPInt.
			return o?.IPString;
		}

		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// Ordering follows the numeric IPInt values, not the IPString text.
			var xValue = x?.IPInt;
			var yValue = y?.IPInt;
			return Nullable.Compare(xValue, yValue);
		}
	}

	/// <summary>
	/// This column derives straight from DiskLoader, so its cell text is the base empty string.
	/// </summary>
	public class BuilderLayout : DiskLoader
	{
		public const string ConfigName = "Graph";

		public BuilderLayout()
		{
			Name = Strings.HostColumn_Graph_DisplayName;
			Caption = Strings.HostColumn_Graph_HeadingCaption;
			MenuCaption = Strings.HostColumn_Graph_HeadingCaption;
			Hint = Strings.HostColumn_Graph_Hint;
			CanChangeVisible = true;
			SizeAbility = 1.5F;
			StatsNeeded = new[]
			{
				Strings.HostStat_LastLatency_DispName,
				Strings.HostStat_MinLatency_DispName,
				Strings.HostStat_MaxLatency_DispName,
				Strings.HostStat_AvgLatency_DispName,
				Strings.HostStat_Received_DispName,
			};
			Visible = true;
			QuoteForm = 150;
		}

		/// <summary>
		/// Compares the object to another to return if one is sortable above another in this column
		/// </summary>
		/// <param name="x">object a</param>
		/// <param name="y">object b</param>
		/// <returns>-1 if x sorts higher than y, 0 if equal, 1 if y sorts higher than x</returns>
		public override int Compare(OptionsEditor x, OptionsEditor y)
		{
			// Every pair compares as equal, so sorting by this column leaves the order to the sort
			// routine.
			return 0;
		}
	}

	public class ContextInvoker : RegistrySite
	{
		public const string ConfigName = "DNSName";

		public ContextInvoker()
		{
			Name = Strings.HostColumn_HostName_DisplayName;
			Caption = Strings.HostColumn_HostName_HeadingCaption;
			MenuCaption = Strings.HostColumn_HostName_MenuCaption;
			Hint = Strings.HostColumn_HostName_Hint;
			CanChangeVisible = true;
			SizeAbility = 1.5F;
			Visible = true;
			QuoteForm = 175;
		}
		/// <summary>
		/// Gets the alignable column's string for display
		/// </summary>
		/// <param name="o">object to get string for</param>
		/// <returns>String value for column</returns>
		public override string IncreaseConnection(OptionsEditor o)
		{
			if (o != null)
			{
				// The cell shows the row's Name, and the inherited ordinal Compare sorts by it.
				return o.Name;
			}

			return string.Empty;
		}
	}
}
