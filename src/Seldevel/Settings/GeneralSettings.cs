using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Seldevel.Common;

namespace Seldevel.Settings
{
	/// <summary>
	/// General options. Subscribers are told after each CopyFrom.
	/// </summary>
	public class GeneralSettings : SettingsBase
	{
        public event GeneralSettingsChangedHandler Changed;
        
		/// <summary>
		/// Constructor.
		/// </summary>

		public GeneralSettings()
		{
		}
        
        public static GeneralSettings GetDefaults()
        {
            return new GeneralSettings();
        }
        
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void BroadcastChange()
		{
			if (Changed != null)
				Changed(this);
		}

		/// <summary>
		/// base.CopyFrom runs first, so listeners see the copied values.
		/// </summary>
		public override void CopyFrom(SettingsBase copyFrom)
		{
            base.CopyFrom(copyFrom);            
            BroadcastChange();
		}

		/// <summary>
		/// Show all helper tips
		/// </summary>
        
		[Setting(true, ProductOS.NotSpecified, true)]
		public bool ShowHelperTips
		{
			get;
			set;
		}

		/// <summary>
		/// Show Welcome Screen [current version (default) / all versions / none]
		/// </summary>
		[Setting(5, ProductOS.NotSpecified, true)]
		public int ShowWelcomeScreen
		{
			get;
			set;
		}

        /// <summary>
        /// Minimize to tool bar instead of closing.
        /// Applies to MacClient and WorkStation windows.
        /// </summary>
        [Setting]
        public bool IconInToolTray { get; set; }

        /// <summary>
        /// Load the last session when opening MagBrowse windows (MagBroswe)
        /// </summary>
        
		[Setting]
		public bool LoadLastSessionOnOpen
		{
			get;
			set;
		}

        /// <summary>
        /// This setting controls if the 'Round Trip Time' row gets shown in 'Default Summary' views.
        /// </summary>
        [Setting(true, ProductOS.NotSpecified, true)]
        public bool ShowRoundTripTimeRow { get; set; }
        
        /// <summary>
        /// No longer bound in client.
        /// </summary>
        [Setting]
        public bool MinimizeWhenWindowClosed
        {
            get;
            set;
        }

        /// <summary>
        /// Always Show settings label in target description
        /// </summary>
        [Setting]
        public bool IncludeSettingsNameInTargetDesc { get; set; }

        /// <summary>
        /// Auto Show Final Destination On Default Summary Panels
        /// </summary>
        [Setting]
        public bool AutoShowFinalDestOnDefaultSummary { get; set; }

        /// <summary>
        /// Auto Show Timeline Graphs For This Target on Default Summary Panels
        /// </summary>
        [Setting]
        public bool AutoShowTimelineGraphsForTargetsOnSummary { get; set; }

		[Setting(DefaultValue = false)]
		public bool ForceRunAsService
		{
			get;
			set;
		}

		[Setting(DefaultValue = false)]
		public bool ConnectionTesting
		{
			get;
			set;
		}
        
        /// <summary>
		/// When the user is reminded that a maintenance release is available, this sets the time to hide that reminder alert till.
        /// </summary>
        [Setting(DefaultValue = null)]
        public DateTime HideMaintReminderTill {
            get;
            set;
        }
        
        [Setting(DefaultValue = 70)]
        public int TimeGraphHeight {
            get;
            set;
        }
	}
}
