/*
 * Holds a snapshot of license state taken from an EditorScope and exposes it through ILicense. The
 * copy constructor fills the properties through their setters and then locks the object. After
 * that, setters that call EnsureUnlocked throw, while the others stay writable. Apply,
 * ContinueOveruse and RefreshFromServer do not change this object; they pass its ID to the
 * ILicenseService given by SetLicenseService, which must be called first. Mode and maintenance
 * checks are delegated to LicenseExtensions, and an implicit conversion lets an EditorScope stand
 * where a RemoteLicense is expected.
 */
using Remoting;
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using CoreLib;


namespace Seldevel.Licensing
{
    [ConstructClass((ConstructType)3)]
    public class RemoteLicense : ILicense, IDisposable
	{
		/// <summary>
		/// Stays null until SetLicenseService is called; the forwarding methods dereference it
		/// without a check.
		/// </summary>
		private ILicenseService licenseService;

        /// <summary>
        /// False on construction; set only by LockLicense and cleared only by the private
        /// UnlockLicense, so outside code can lock but never unlock.
        /// </summary>
        private bool isLocked;

        private bool activeTrial;

        /// <summary>
        /// Its property setter has no guard, so the list can be replaced even after locking; a null
        /// list makes IsEffectiveModeAllowed return false.
        /// </summary>
        private List<LicenseStatusMode> allowedModes;

        private bool applied;

        private DateTime buildDate;

        private bool canContinueOveruse;

        private int daysRunInTrial;

        private LicenseStatusMode entitledMode;

		private LicenseStatusMode effectiveMode;

		private LicenseStatusMode attemptedMode;

		private ExceptionBundle exceptionBundle;

        private DateTime expirationDate;

        /// <summary>
        /// Nullable, unlike the other DateTime fields, so a missing stop date can be held as null.
        /// </summary>
        private DateTime? stopDate;

        private string id;

        private DateTime installDate;

        private InvalidReason invalidReason;

        private bool isSubscription;

        private DateTime issueDate;

        private int licenseCount;

        private string licenseKeyCode;

        private string machineId;

        private DateTime maintenanceGoodThrough;

        private string maintenanceMessage;

        private string maintenanceUrl;

        private string messageForUser;

        private string overuseMessage;

        private string overuseOverrideKey;

        private string programVersion;

        private bool serverCheckPending;

        private bool simulatorEnabled;

        private EntitlementSource source;

        private bool subscriptionNeedsServerCheck;

        private DateTime subscriptionRenewalDate;

        private SubscriptionStatus subscriptionStatus;

        private int trialDaysRemaining;

        private string email;

        private DateTime trialExpirationDate;

        private bool trialExpired;

        private int trialRunCount;

        private string username;

        /// <summary>
        /// Holds what XmlFileEventArgs.RegisterCommand returned for a clone of the assigned array,
        /// not the caller's array itself.
        /// </summary>
        private string[] debugInfo;

		/// <summary>
		/// Leaves the object unlocked, so every setter works until LockLicense is called.
		/// </summary>
		public RemoteLicense()
        {

        }

        /// <summary>
        /// Values are assigned through the setters, so the guarded ones run EnsureUnlocked, and
        /// LockLicense must stay last or the next guarded assignment would throw. Email is not
        /// copied and stays null. A null license throws NullReferenceException on the first read.
        /// </summary>
        public RemoteLicense(EditorScope license)
        {
            AllowedModes = license.AllowedModes;
            EffectiveMode = license.EffectiveMode;
            Applied = license.Applied;
            AttemptedMode = license.AttemptedMode;
            BuildDate = license.BuildDate;
            CanContinueOveruse = license.CanContinueOveruse;
            DaysRunInTrial = license.DaysRunInTrial;
            EntitledMode = license.EntitledMode;
            ExceptionBundle = license.ExceptionBundle;
            ExpirationDate = license.ExpirationDate;
            ID = license.ID;
            InstallDate = license.InstallDate;
            InvalidReason = license.InvalidReason;
            IsSubscription = license.IsSubscription;
            IssueDate = license.IssueDate;
            LicenseCount = license.LicenseCount;
            LicenseKeyCode = license.LicenseKeyCode;
            MachineID = license.MachineID;
            MaintenanceGoodThrough = license.MaintenanceGoodThrough;
            MaintenanceMessage = license.MaintenanceMessage;
            MaintenanceURL = license.MaintenanceURL;
            MessageForUser = license.MessageForUser;
            OveruseMessage = license.OveruseMessage;
            OveruseOverrideKey = license.OveruseOverrideKey;
            ProgramVersion = license.ProgramVersion;
            ServerCheckPending = license.ServerCheckPending;
            SimulatorEnabled = license.SimulatorEnabled;
            Source = license.Source;
            SubscriptionNeedsServerCheck = license.SubscriptionNeedsServerCheck;
            SubscriptionRenewalDate = license.SubscriptionRenewalDate;
            SubscriptionStatus = license.SubscriptionStatus;
            ActiveTrial = license.ActiveTrial;
            TrialDaysRemaining = license.TrialDaysRemaining;
            TrialExpirationDate = license.TrialExpirationDate;
			StopDate = license.StopDate;
            TrialExpired = license.TrialExpired;
            TrialRunCount = license.TrialRunCount;
            Username = license.Username;
            // The DebugInfo setter clones its value, so a null DebugInfo on the source throws here
            // and construction fails.
            DebugInfo = license.DebugInfo;
            LockLicense();
        }

        /// <summary>
        /// Public and one-way: callers can freeze a license built with the parameterless
        /// constructor, but nothing public undoes it.
        /// </summary>
        public void LockLicense()
        {
            isLocked = true;
        }

        private void UnlockLicense()
		{
            isLocked = false;
        }

		/// <summary>
		/// The guard for setters that must not change after locking; it throws a plain Exception
		/// carrying the 60698 string.
		/// </summary>
		private void EnsureUnlocked()
        {
            if (isLocked)
                throw new Exception(EditorOptions.RegisterCommand(60698));
        }

		/// <summary>
		/// True only for the Bundle and KeyCode sources; every other EntitlementSource counts as
		/// unregistered.
		/// </summary>
		public bool Registered
        {
            get
            {
                return Source == EntitlementSource.Bundle || Source == EntitlementSource.KeyCode;
            }
        }

		public bool Entitled => IsEffectiveModeAllowed();

		/// <summary>
		/// Needs AttemptedMode to equal EntitledMode and the effective mode to be allowed. For
		/// example, attempted, entitled and effective all Professional with AllowedModes [Free,
		/// Professional] gives true, while attempted Standard gives false whatever the list holds.
		/// </summary>
		public bool IsOK
        {
            get
            {
                if (AttemptedMode == EntitledMode)
                    return Entitled;
                return false;
            }
        }

		public bool ActiveTrial
        {
            get
            {
                return activeTrial;
            }
            set
            {
                EnsureUnlocked();
                activeTrial = value;
            }
        }

		public List<LicenseStatusMode> AllowedModes
        {
            get
            {
                return allowedModes;
            }
            set
            {
                allowedModes = value;
            }
        }

		public bool Applied
        {
            get
            {
                return applied;
            }
            set
            {
                EnsureUnlocked();
                applied = value;
            }
        }

		public DateTime BuildDate
        {
            get
            {
                return buildDate;
            }
            set
            {
                EnsureUnlocked();
                buildDate = value;
            }
        }

		/// <summary>
		/// Like ExceptionBundle, ExpirationDate, IssueDate, LicenseCount, the maintenance and
		/// overuse texts, ServerCheckPending, SimulatorEnabled, SubscriptionNeedsServerCheck,
		/// SubscriptionRenewalDate, SubscriptionStatus and DebugInfo, this setter skips
		/// EnsureUnlocked and stays writable after locking.
		/// </summary>
		public bool CanContinueOveruse
        {
            get
            {
                return canContinueOveruse;
            }
            set
            {
                canContinueOveruse = value;
            }
        }

		public int DaysRunInTrial
        {
            get
            {
                return daysRunInTrial;
            }
            set
            {
                EnsureUnlocked();
                daysRunInTrial = value;
            }
        }

		/// <summary>
		/// Compared with AttemptedMode in IsOK and read by EntitledEditionName; guarded, so fixed
		/// once the object is locked.
		/// </summary>
		public LicenseStatusMode EntitledMode
        {
            get
            {
                return entitledMode;
            }
            set
            {
                EnsureUnlocked();
                entitledMode = value;
            }
        }

		/// <summary>
		/// Checked against AllowedModes by Entitled and read by each LicenseExtensions mode test
		/// and by EffectiveEditionName.
		/// </summary>
		public LicenseStatusMode EffectiveMode
        {
            get
            {
                return effectiveMode;
            }
            set
            {
                EnsureUnlocked();
                effectiveMode = value;
            }
        }

		public LicenseStatusMode AttemptedMode
        {
            get
            {
                return attemptedMode;
            }
            set
            {
                EnsureUnlocked();
                attemptedMode = value;
            }
        }

		public ExceptionBundle ExceptionBundle
        {
            get
            {
                return exceptionBundle;
            }
            set
            {
                exceptionBundle = value;
            }
        }

		public DateTime ExpirationDate
        {
            get
            {
                return expirationDate;
            }
            set
            {
                expirationDate = value;
            }
        }

		public DateTime? StopDate
        {
            get
            {
                return stopDate;
            }
            set
            {
                EnsureUnlocked();
                stopDate = value;
            }
        }

		public string ID
        {
            get
            {
                return id;
            }
            set
            {
                EnsureUnlocked();
                id = value;
            }
        }

		public DateTime InstallDate
        {
            get
            {
                return installDate;
            }
            set
            {
                EnsureUnlocked();
                installDate = value;
            }
        }

		public InvalidReason InvalidReason
        {
            get
            {
                return invalidReason;
            }
            set
            {
                EnsureUnlocked();
                invalidReason = value;
            }
        }

		public bool IsSubscription
        {
            get
            {
                return isSubscription;
            }
            set
            {
                EnsureUnlocked();
                isSubscription = value;
            }
        }

		public DateTime IssueDate
        {
            get
            {
                return issueDate;
            }
            set
            {
                issueDate = value;
            }
        }

		public int LicenseCount
        {
            get
            {
                return licenseCount;
            }
            set
            {
                licenseCount = value;
            }
        }

		/// <summary>
		/// Formed from int.ToString, so the sign follows the current culture's number format.
		/// </summary>
		public string LicenseCountString => LicenseCount.ToString();

		public string LicenseKeyCode
        {
            get
            {
                return licenseKeyCode;
            }
            set
            {
                EnsureUnlocked();
                licenseKeyCode = value;
            }
        }

		public string MachineID
        {
            get
            {
                return machineId;
            }
            set
            {
                EnsureUnlocked();
                machineId = value;
            }
        }

		public DateTime MaintenanceGoodThrough
        {
            get
            {
                return maintenanceGoodThrough;
            }
            set
            {
                EnsureUnlocked();
                maintenanceGoodThrough = value;
            }
        }

		public string MaintenanceMessage
        {
            get
            {
                return maintenanceMessage;
            }
            set
            {
                maintenanceMessage = value;
            }
        }

		public string MaintenanceURL
        {
            get
            {
                return maintenanceUrl;
            }
            set
            {
                maintenanceUrl = value;
            }
        }

		public string MessageForUser
        {
            get
            {
                return messageForUser;
            }
            set
            {
                EnsureUnlocked();
                messageForUser = value;
            }
        }

		public string OveruseMessage
        {
            get
            {
                return overuseMessage;
            }
            set
            {
                overuseMessage = value;
            }
        }

		public string OveruseOverrideKey
        {
            get
            {
                return overuseOverrideKey;
            }
            set
            {
                overuseOverrideKey = value;
            }
        }

		public string ProgramVersion
        {
            get
            {
                return programVersion;
            }
            set
            {
                EnsureUnlocked();
                programVersion = value;
            }
        }

		public bool ServerCheckPending
        {
            get
            {
                return serverCheckPending;
            }
            set
            {
                serverCheckPending = value;
            }
        }

		public bool SimulatorEnabled
        {
            get
            {
                return simulatorEnabled;
            }
            set
            {
                simulatorEnabled = value;
            }
        }

		public EntitlementSource Source
        {
            get
            {
                return source;
            }
            set
            {
                EnsureUnlocked();
                source = value;
            }
        }

		public bool SubscriptionNeedsServerCheck
        {
            get
            {
                return subscriptionNeedsServerCheck;
            }
            set
            {
                subscriptionNeedsServerCheck = value;
            }
        }

		public DateTime SubscriptionRenewalDate
        {
            get
            {
                return subscriptionRenewalDate;
            }
            set
            {
                subscriptionRenewalDate = value;
            }
        }

		public SubscriptionStatus SubscriptionStatus
        {
            get
            {
                return subscriptionStatus;
            }
            set
            {
                subscriptionStatus = value;
            }
        }

		public int TrialDaysRemaining
        {
            get
            {
                return trialDaysRemaining;
            }
            set
            {
                EnsureUnlocked();
                trialDaysRemaining = value;
            }
        }

		/// <summary>
		/// Guarded like the other identity fields, but the copy constructor never sets it, so on a
		/// locked copy it stays null for good.
		/// </summary>
		public string Email
        {
            get
            {
                return email;
            }
            set
            {
                EnsureUnlocked();
                email = value;
            }
        }

		public DateTime TrialExpirationDate
        {
            get
            {
                return trialExpirationDate;
            }
            set
            {
                EnsureUnlocked();
                trialExpirationDate = value;
            }
        }

		public bool TrialExpired
        {
            get
            {
                return trialExpired;
            }
            set
            {
                EnsureUnlocked();
                trialExpired = value;
            }
        }

		public int TrialRunCount
        {
            get
            {
                return trialRunCount;
            }
            set
            {
                EnsureUnlocked();
                trialRunCount = value;
            }
        }

		public string Username
        {
            get
            {
                return username;
            }
            set
            {
                EnsureUnlocked();
                username = value;
            }
        }

		/// <summary>
		/// Passes ID and the requested mode to the service; the local EffectiveMode is left as it
		/// was, and a missing service throws NullReferenceException.
		/// </summary>
		public void Apply(LicenseStatusMode effectiveMode)
        {
            licenseService.ApplyLicense(ID, effectiveMode);
        }

        /// <summary>
        /// Same forwarding pattern as Apply, keyed by ID.
        /// </summary>
        public void ContinueOveruse()
        {
            licenseService.ContinueOveruse(ID);
        }

        /// <summary>
        /// includeAll is ignored, and the stored array itself is returned, so a caller's changes to
        /// its elements show up in this object.
        /// </summary>
        public string[] GetDebugInfo(bool includeAll = true)
        {
            return DebugInfo;
        }

        public string[] DebugInfo
        {
            get
            {
                return debugInfo;
            }
            set
            {
                // Clone makes a shallow copy before XmlFileEventArgs.RegisterCommand sees it; a
                // null value throws NullReferenceException at the Clone call.
                debugInfo = XmlFileEventArgs.RegisterCommand(value.Clone());
            }
        }

        /// <summary>
        /// Both server queries throw InvalidOperationException on every call, whatever the
        /// argument.
        /// </summary>
        public bool HasServerFlag(string FlagName)
        {
            throw new InvalidOperationException();
        }

        public string ServerValue(string ParamName)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Asks the service to refresh by ID; nothing here writes a result back into this instance.
        /// </summary>
        public void RefreshFromServer()
        {
            licenseService.RefreshFromServer(ID);
        }

        /// <summary>
        /// For example, AllowedModes [Free, Standard] with EffectiveMode Professional returns
        /// false; a null list also returns false rather than throwing.
        /// </summary>
        public bool IsEffectiveModeAllowed()
        {
            if (AllowedModes != null)
                return AllowedModes.Contains(EffectiveMode);
            return false;
        }

        /// <summary>
        /// Does nothing, leaving all state, including the service reference, in place.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Can be called at any time, even after locking, and replaces any earlier service.
        /// </summary>
        public void SetLicenseService(ILicenseService service)
        {
            this.licenseService = service;
        }

        /// <summary>
        /// These wrappers let ILicense callers reach the static checks; IsCloudConnectEnabled in
        /// turn calls back into IsProMode, IsStdMode and IsMaintenanceActive here.
        /// </summary>
        public bool IsFreeMode()
        {
			return LicenseExtensions.IsFree(this);
        }

        public bool IsStdMode()
        {
			return LicenseExtensions.IsStandard(this);
        }

        public bool IsProMode()
        {
			return LicenseExtensions.IsPro(this);
        }

        public bool IsCloudConnectEnabled()
        {
			return LicenseExtensions.IsCloudConnectEnabled(this);
        }

        public bool IsMaintenanceActive()
        {
			return LicenseExtensions.IsMaintenanceActive(this);
        }

		/// <summary>
		/// Builds a locked copy, so a converted license rejects guarded setters at once; a null
		/// EditorScope throws NullReferenceException inside the constructor.
		/// </summary>
		public static implicit operator RemoteLicense(EditorScope license)
		{
			return new RemoteLicense(license);
		}

		/// <summary>
		/// Always yields null whatever the argument, so no state flows back into an EditorScope.
		/// </summary>
		public static implicit operator EditorScope(RemoteLicense license)
		{
			return null;
		}
	}
}
