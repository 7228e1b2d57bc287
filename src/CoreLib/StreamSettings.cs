/*
 * Holds the time-window state for a trace view: a mode (`NetworkLayout`), the newest and oldest
 * trace times, a time-graph window and a focus window, each given by a right edge and a period.
 * Setters cascade into one another. The mode, the newest trace time and the live-scrolling flag
 * each decide whether the focus window follows the time graph, the newest trace or the full trace
 * range. Each group of state raises its own `Action` event, and only when the value really
 * changes. Subscriptions use lock-free compare-and-swap loops. `ProcessResource` formats the
 * current focus window as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace CoreLib
{
    [SuppressMessage("Style", "IDE0071:Simplify interpolation")]
    public class StreamSettings
    {
        private Action je;
        /// <summary>
        /// Starts in Default mode, so the focus window follows the time graph until the mode
        /// changes.
        /// </summary>
        private NetworkLayout jf = NetworkLayout.Default;
        private Action previousAddress;
        private DateTime jg;
        private DateTime jh;
        private Action dataMap;
        private bool ji;
        private Action categoryEnabled;
        private DateTime jj;
        private TimeSpan jk;
        private Action lockCache;
        private DateTime jl;
        private TimeSpan jm;
        private TimeSpan jn;

        /// <summary>
        /// Only CustomRange and Default have entries, so `RegisterCommand` throws
        /// `KeyNotFoundException` for Custom or Live, and `IncreaseConnection` can never return
        /// those two modes.
        /// </summary>
        private static Dictionary<NetworkLayout, string> reasonEnabled = new Dictionary<NetworkLayout, string>
        {
            { NetworkLayout.CustomRange, EditorOptions.RegisterCommand(1727) },
            { NetworkLayout.Default, EditorOptions.RegisterCommand(1734) }
        };

        public static string RegisterCommand(NetworkLayout reasonEnabled)
        {
            return StreamSettings.reasonEnabled[reasonEnabled];
        }

        /// <summary>
        /// Returns the network layout based on its name
        /// If the string is not found, returns null
        /// </summary>
        public static NetworkLayout? IncreaseConnection(string reasonEnabled)
        {
            // Matching is a case-insensitive substring search, and CustomRange is tested first, so
            // a string containing both names resolves to CustomRange. A null argument throws on
            // the `IndexOf` call instead of returning null.
            if (reasonEnabled.IndexOf(StreamSettings.reasonEnabled[CoreLib.StreamSettings.NetworkLayout.CustomRange], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return NetworkLayout.CustomRange;
            }
            else if (reasonEnabled.IndexOf(StreamSettings.reasonEnabled[CoreLib.StreamSettings.NetworkLayout.Default], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return NetworkLayout.Default;
            }

            return null;
        }

        /// <summary>
        /// Triggers when the interaction mode changes
        /// </summary>
        public event Action QuoteForm
        {
            add
            {
                var oldHandler = je;
                Action newHandler;
                // Lock-free subscribe: it builds the combined delegate from a snapshot and swaps
                // it in only if the field still holds that snapshot. If another thread changed the
                // field in between, it retries with the newer value, so no concurrent add or
                // remove is lost.
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Combine(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref je, newValue, newHandler);
                }
                while (oldHandler != newHandler);
            }
            remove
            {
                var oldHandler = je;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Remove(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref je, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        //Gets rendering is enabled
        public bool InstantTraceGraphHostUpdates
        {
            get
            {
                // False in Live mode, and false in Default mode unless live scrolling is on.
                return InteractionMode == NetworkLayout.CustomRange ||
                            InteractionMode == NetworkLayout.Custom ||
                            (InteractionMode == NetworkLayout.Default && IsLiveScrolling);
            }
        }

        public NetworkLayout InteractionMode
        {
            get => jf;
            set
            {
                // Runs before the equality check, so leaving Live or Custom, or even re-assigning
                // the same mode, saves the current focus period. Entering Custom or Live later
                // restores it. For example, with a 10 minute focus in Custom, switching to Default
                // and back to Custom returns FocusPeriod to 10 minutes.
                if (jf == NetworkLayout.Live || jf == NetworkLayout.Custom)
                {
                    DefaultFocusPeriod = FocusPeriod;
                }

                if (jf != value)
                {
                    jf = value;
                    if (value == NetworkLayout.Default)
                    {
                        // Default: copy the time-graph window into the focus window.
                        ShowIcon();
                    }
                    else if (value == NetworkLayout.CustomRange)
                    {
                        // CustomRange: stretch the focus window over every trace, from OldestTrace
                        // to MostRecentTrace.
                        InsertToolbar();
                    }
                    else if (value == NetworkLayout.Custom)
                    {
                        // Custom pins the focus right edge to the newest trace. These property
                        // setters may each raise CloneStream.
                        FocusRightTime = MostRecentTrace;
                        FocusPeriod = DefaultFocusPeriod;
                    }
                    else if (value == NetworkLayout.Live)
                    {
                        FocusPeriod = DefaultFocusPeriod;
                    }

                    // The mode event fires after the mode-specific updates above, so its handlers
                    // see the final focus window.
                    if (je != null)
                    {
                        je();
                    }
                }
            }
        }

        private void ShowIcon()
        {
            // Writes the backing fields directly rather than through FocusPeriod and
            // FocusRightTime. This way CloneStream is raised once instead of up to twice, and only
            // when something actually differs.
            if (FocusPeriod != TimeGraphPeriod || FocusRightTime != TimeGraphRightTime)
            {
                jn = TimeGraphPeriod;
                jl = TimeGraphRightTime;

                if (lockCache != null)
                {
                    lockCache();
                }
            }
        }

        private void InsertToolbar()
        {
            // Tests the left edge against OldestTrace, so a window with the right end but a
            // different period is still refitted. The new period comes from
            // `AspectResolver.RegisterCommand` applied to the two trace ends.
            if (FocusRightTime != MostRecentTrace || FocusLeftTime != OldestTrace)
            {
                jl = MostRecentTrace;
                jn = AspectResolver.RegisterCommand(MostRecentTrace, OldestTrace);

                if (lockCache != null)
                {
                    lockCache();
                }
            }
        }
        #region Network related
        public event Action SearchStore
        {
            add
            {
                var oldHandler = previousAddress;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Combine(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref previousAddress, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
            remove
            {
                var oldHandler = previousAddress;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Remove(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref previousAddress, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        public DateTime MostRecentTrace
        {
            get => jg;
            set
            {
                // Only a real change cascades. In Custom the focus edge follows, and in
                // CustomRange the range is refitted. With live scrolling the time graph follows,
                // which in Default mode also moves the focus edge through TimeGraphRightTime.
                if (jg != value)
                {
                    jg = value;

                    if (InteractionMode == NetworkLayout.Custom)
                    {
                        FocusRightTime = value;
                    }
                    else if (InteractionMode == NetworkLayout.CustomRange)
                    {
                        InsertToolbar();
                    }
                    if (IsLiveScrolling)
                    {
                        TimeGraphRightTime = value;
                    }

                    if (previousAddress != null)
                    {
                        previousAddress();
                    }
                }
            }
        }

        public DateTime OldestTrace
        {
            // Stores without raising an event or refitting. A CustomRange window picks up a new
            // oldest time only on the next MostRecentTrace change or mode switch.
            get => jh; set
            {
                jh = value;
            }
        }
        #endregion

        #region Display related
        public event Action SaveFunction
        {
            add
            {
                var oldHandler = dataMap;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Combine(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref dataMap, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
            remove
            {
                var oldHandler = dataMap;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Remove(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref dataMap, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        public bool IsLiveScrolling
        {
            get => ji; set
            {
                if (ji != value)
                {
                    ji = value;

                    // Only turning scrolling on moves anything: in Custom or Default the focus
                    // edge jumps to the newest trace. TimeGraphRightTime is not updated here, only
                    // on later MostRecentTrace changes.
                    if (IsLiveScrolling)
                    {
                        if (InteractionMode == NetworkLayout.Custom || InteractionMode == NetworkLayout.Default)
                        {
                            FocusRightTime = MostRecentTrace;
                        }
                    }

                    if (dataMap != null)
                    {
                        dataMap();
                    }
                }
            }
        }
        #endregion

        #region Grid
        public event Action DisconnectCondition
        {
            add
            {
                var oldHandler = categoryEnabled;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Combine(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref categoryEnabled, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
            remove
            {
                var oldHandler = categoryEnabled;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Remove(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref categoryEnabled, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        public DateTime TimeGraphRightTime
        {
            get => jj; set
            {
                if (jj != value)
                {
                    jj = value;
                    // In Default mode the focus window mirrors the time graph, so edge changes are
                    // forwarded. The time-graph event fires after that forwarding.
                    if (InteractionMode == NetworkLayout.Default)
                    {
                        FocusRightTime = value;
                    }
                    if (categoryEnabled != null)
                    {
                        categoryEnabled();
                    }
                }
            }
        }

        public TimeSpan TimeGraphPeriod
        {
            get => jk;
            set
            {
                if (jk != value)
                {
                    jk = value;
                    // Same Default-mode mirroring as TimeGraphRightTime, applied to the period.
                    if (InteractionMode == NetworkLayout.Default)
                    {
                        FocusPeriod = value;
                    }
                    if (categoryEnabled != null)
                    {
                        categoryEnabled();
                    }
                }
            }
        }

        public DateTime TimeGraphLeftTime
        {
            get
            {
                // `DateTime.MinValue` marks an unset edge. Returning it avoids subtracting below
                // MinValue, which would throw. For example, right 12:00 with period 0:30 gives
                // 11:30.
                if (TimeGraphRightTime != DateTime.MinValue)
                {
                    return TimeGraphRightTime - TimeGraphPeriod;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        #endregion
        public event Action CloneStream
        {
            add
            {
                var oldHandler = lockCache;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Combine(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref lockCache, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
            remove
            {
                var oldHandler = lockCache;
                Action newHandler;
                do
                {
                    newHandler = oldHandler;
                    Action newValue = (Action)Delegate.Remove(newHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref lockCache, newValue, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        public DateTime FocusRightTime
        {
            get => jl;
            set
            {
                // Raises CloneStream only on an actual change. ShowIcon and InsertToolbar bypass
                // this setter and raise the event themselves.
                if (jl != value)
                {
                    jl = value;
                    if (lockCache != null)
                    {
                        lockCache();
                    }
                }
            }
        }

        public TimeSpan DefaultFocusPeriod
        {
            // Plain store with no event. It is only read when entering Custom or Live mode.
            get => jm; set
            {
                jm = value;
            }
        }

        public TimeSpan FocusPeriod
        {
            get => jn; set
            {
                if (jn != value)
                {
                    jn = value;
                    if (lockCache != null)
                    {
                        lockCache();
                    }
                }
            }
        }

        public DateTime FocusLeftTime
        {
            get
            {
                // Same unset-edge rule as TimeGraphLeftTime: MinValue in gives MinValue out,
                // otherwise right minus period.
                if (FocusRightTime != DateTime.MinValue)
                {
                    return FocusRightTime - FocusPeriod;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Proceses time range from network time
        /// </summary>
        public string ProcessResource(DateTime reasonEnabled)
        {
            // Both focus edges must be real times; either edge at MinValue or MaxValue yields an
            // empty string.
            if (FocusLeftTime != DateTime.MinValue
                && FocusLeftTime != DateTime.MaxValue
                && FocusRightTime != DateTime.MinValue
                && FocusRightTime != DateTime.MaxValue)
            {
                DateTime mostRecentTime;

                // The argument moves the shown start later when it falls inside the window.
                // MinValue means no value was given, so the focus left edge is used.
                if (reasonEnabled != DateTime.MinValue && FocusLeftTime < reasonEnabled)
                {
                    mostRecentTime = reasonEnabled.ToLocalTime();
                }
                else
                {
                    mostRecentTime = FocusLeftTime.ToLocalTime();
                }

                DateTime oldestTime = FocusRightTime.ToLocalTime();
                // The `displayDate` flag is computed once from the span between the two shown ends
                // and is passed to both formatting calls.
                bool displayDate = ToolboxStream.RegisterCommand(AspectResolver.RegisterCommand(oldestTime, mostRecentTime), TimeSpan.FromHours(1)); // limit is 1 hour

                // Each end is formatted by `ConditionStack.ShowIcon` with its own flag, derived
                // from comparing that end's distance from `DateTime.Now` with one day.
                return string.Format(EditorOptions.RegisterCommand(1694),
                    ConditionStack.ShowIcon(mostRecentTime, MemoryDictionary.RegisterCommand(AspectResolver.RegisterCommand(DateTime.Now, mostRecentTime), TimeSpan.FromDays(1)), displayDate),
                    ConditionStack.ShowIcon(oldestTime, MemoryDictionary.RegisterCommand(AspectResolver.RegisterCommand(DateTime.Now, oldestTime), TimeSpan.FromDays(1)), displayDate));
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Clears the four edge and trace times by writing the fields directly, so no event fires.
        /// The mode and both periods are kept. Afterwards both left-edge getters return MinValue,
        /// and ProcessResource returns an empty string.
        /// </summary>
        public void ReplaceNode()
        {
            jj = DateTime.MinValue;
            jl = DateTime.MinValue;
            jg = DateTime.MinValue;
            jh = DateTime.MinValue;
        }

        public enum NetworkLayout
        {
            Default,
            CustomRange,
            Custom,
            Live,
            // Names callers use for the same modes, matched by what each caller does in the mode.
            previousAddress = CustomRange, dataMap = Custom, categoryEnabled = Live,
            fixedWinSize = Default, debugPos = CustomRange, initialHosts = Custom, racePos = Live, livePos = Default
        }
    }
}
