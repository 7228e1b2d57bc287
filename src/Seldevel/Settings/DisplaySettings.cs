using System;
using System.Collections.Generic;
using MetaUI;
using Seldevel.Common;
using Seldevel.Settings;

namespace Seldevel.Settings
{
	/// <summary>
	/// Graph display options. The latency levels are not stored here but forwarded to
	/// BaseConfiguration.Shared.
	/// </summary>
	public class DisplaySettings : SettingsBase
	{
        /// <summary>
        /// BaseSettings must be non-null before either latency property is used.
        /// </summary>
        public DisplaySettings(BaseConfiguration BaseSettings)
		{
            this.BaseConfiguration = BaseSettings;
            TargetNames = new List<string>();
		}

        public event DisplaySettingsChangedHandler Changed;

		#region Properties

        /// <summary>
        /// BaseSetting that any config can fall back to
        /// </summary>
        
		[MetaSettingIgnore]
		public BaseConfiguration BaseConfiguration
		{
			get;
			set;
		}

		/// <summary>
		/// Draw a line for both the min and max route time in route visualizations
		/// </summary>
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool DrawLineToShowMinMaxRange
		{
			get;
			set;
		}

		/// <summary>
		/// Show real-time route visualization graphs
		/// </summary>
		[Setting(false, ProductOS.NotSpecified, true)]
		public bool ShowRouteGraph
		{
			get;
			set;
		}

		/// <summary>
		/// Height of the real-time route visualization graphs
		/// </summary>
		[Setting(50, ProductOS.NotSpecified, true)]
		public int RouteGraphHeight
		{
			get;
			set;
		}

		/// <summary>
		/// The height of the window beneath which the route visualization graphs will be auto-hidden
		/// </summary>
		[Setting(90, ProductOS.NotSpecified, true)]
		public int RouteHideHeight
		{
			get;
			set;
		}

		/// <summary>
		/// Show jitter graphs
		/// </summary>
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool ShowJitterGraphs
		{
			get;
			set;
		}

		/// <summary>
		/// Height of the jitter graphs
		/// </summary>
		[Setting(30, ProductOS.NotSpecified, true)]
		public int JitterGraphHeight
		{
			get;
			set;
		}

		/// <summary>
		/// The height of the window beneath which the jitter graphs will be auto-hidden
		/// </summary>
		[Setting(90, ProductOS.NotSpecified, true)]
		public int JitterHideHeight
		{
			get;
			set;
		}

		/// <summary>
		/// Value to scale the jitter graph to in MS
		/// </summary>
		[Setting(60, ProductOS.NotSpecified, true)]
		public int ScaleJitterMS
		{
			get;
			set;
		}

		/// <summary>
		/// Value to set the theoretical destination line on the jitter graph
		/// </summary>
		[Setting(35, ProductOS.NotSpecified, true)]
		public int JitterGraphTargetLine
		{
			get;
			set;
		}

		/// <summary>
		/// Value for auto ScaleGraph Sample Times (-2 = auto)
		/// </summary>
		[Setting(-2, ProductOS.NotSpecified, true)]
		public int ScaleSampleTimesMS
		{
			get;
			set;
		}

		/// <summary>
		/// Display latency lines (white line) on the Ping Time Graph
		/// </summary>
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool ShowLatencyLines
		{
			get;
			set;
		}

		/// <summary>
		/// Display colored latency ranges on the Ping Time Graph
		/// </summary>
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool ShowLatencyRanges
		{
			get;
			set;
		}

		/// <summary>
		/// The timeframe to show in the Ping Time Graph
		/// </summary>
		[Setting(typeof(TimeSpan), "0:00:10:00.0")]
		public TimeSpan GraphPeriod
		{
			get;
            set;
		}

		/// <summary>
		/// Defaults to one minute, against the ten-minute graph period above. CanCopy is false, and
		/// CopyFrom sets it only on its first call.
		/// </summary>
		[Setting(typeof(TimeSpan), "0:00:01:00.0", CanCopy = false)]
		public TimeSpan FocusPeriod
		{
            get;
            set;
		}

		/// <summary>
		/// Show red bar graph for packet loss in the Ping Time Graph
		/// </summary>
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool GraphPacketLoss
		{
			get;
			set;
		}

		/// <summary>
		/// Modify the scaling for Packet loss. (200 = 100%)
		/// </summary>
		[Setting(30, ProductOS.NotSpecified, true)]
		public int LostPacketPc
		{
			get;
			set;
		}
        
        /// <summary>
        /// Reads and writes go to the shared settings, so every object holding the same
        /// BaseConfiguration sees the change.
        /// </summary>
        [MetaSettingIgnore]
		public int LatencyLevelWarn
		{
			get
			{
				return BaseConfiguration.Shared.LatencyLevelWarn;
			}

			set
			{
				BaseConfiguration.Shared.LatencyLevelWarn = value;
			}
		}

		[MetaSettingIgnore]
		public int LatencyLevelCritical
		{
			get
			{
				return BaseConfiguration.Shared.LatencyLevelCritical;
			}

			set
			{
				BaseConfiguration.Shared.LatencyLevelCritical = value;
			}
		}
		#endregion
        
        /// <summary>
        /// Uses a new BaseConfiguration, so latency levels come from a fresh SharedConfiguration
        /// rather than any profile.
        /// </summary>
        public static DisplaySettings GetDefaults()
        {
            return new DisplaySettings(new BaseConfiguration());
        }

		public List<string> TargetNames { get; set; }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void BroadcastChange()
		{
			if (Changed != null)
				Changed(this);
		}	

        /// <summary>
        /// Stays true until the first CopyFrom.
        /// </summary>
        bool _firstCopy = true;

		public override void CopyFrom(SettingsBase copyFrom)
		{
            base.CopyFrom(copyFrom);

            // On the first call copyFrom must be a DisplaySettings, because the cast result is
            // used directly.
            if (_firstCopy)
            {
                var displaySettings = copyFrom as DisplaySettings;
                FocusPeriod = displaySettings.FocusPeriod;

                _firstCopy = false;
            }

            var displaySetting = copyFrom as DisplaySettings;
            // Shares the same instance rather than a copy. A source of another type leaves this
            // null.
            this.BaseConfiguration = displaySetting?.BaseConfiguration;

            // Listeners run only after every field, including BaseConfiguration, has been updated.
            BroadcastChange();
		}
    }
}
