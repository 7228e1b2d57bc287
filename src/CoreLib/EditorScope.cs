using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;

namespace CoreLib
{
	/// <summary>
	/// The licence the licence service holds. It entitles to an edition only through a licence
	/// bundle from the server that is signed for this machine, names this key, is not expired,
	/// stopped or lapsed. Without one it entitles to nothing and runs in Free mode, as an
	/// unlicensed install. A key code alone entitles to nothing.
	/// </summary>
	public class EditorScope : ILicense, IDisposable
	{
		private static string machineIdOverride;

		private readonly EditorProvider m_Service;
		private DirectoryList m_Bundle;
		private bool m_Disposed;

		public EditorScope(EditorProvider service)
		{
			m_Service = service;
			ID = Guid.NewGuid().ToString();
			AllowedModes = new List<LicenseStatusMode>();
			EntitledMode = LicenseStatusMode.Unknown;
			EffectiveMode = LicenseStatusMode.Free;
			ProgramVersion = PageInvoker.RegisterCommand.Version.ToString();
			BuildDate = PageInvoker.RegisterCommand.BuildDate;
			service.ListRegistry(this);
		}

		/// <summary>
		/// The machine ID licence bundles are checked against: the override when one is set,
		/// else the product's machine ID.
		/// </summary>
		public static string reasonEnabled
		{
			get { return machineIdOverride ?? PageInvoker.ProductInfo.QuoteForm; }
			set { machineIdOverride = value; }
		}

		#region Licence state

		public string ID { get; }
		public List<LicenseStatusMode> AllowedModes { get; private set; }
		public LicenseStatusMode EffectiveMode { get; private set; }
		public LicenseStatusMode EntitledMode { get; private set; }
		public LicenseStatusMode AttemptedMode { get; private set; }
		public EntitlementSource Source { get; private set; }
		public InvalidReason InvalidReason { get; private set; }
		public ExceptionBundle ExceptionBundle { get; set; }
		public bool Applied { get; private set; }
		public DateTime BuildDate { get; private set; }
		public string ProgramVersion { get; private set; }
		public string MachineID { get; set; }
		public string LicenseKeyCode { get; private set; }
		public string Username { get; private set; }
		public string Email { get; private set; }
		public string MessageForUser { get; private set; }
		public DateTime IssueDate { get; private set; }
		public DateTime ExpirationDate { get; private set; }
		public DateTime? StopDate { get; private set; }
		public DateTime MaintenanceGoodThrough { get; private set; }
		public string MaintenanceMessage { get; private set; }
		public string MaintenanceURL { get; private set; }
		public int LicenseCount { get; private set; }
		public bool IsSubscription { get; private set; }
		public SubscriptionStatus SubscriptionStatus { get; private set; }
		public DateTime SubscriptionRenewalDate { get; private set; }
		public bool SubscriptionNeedsServerCheck { get; private set; }
		public bool ServerCheckPending { get; private set; }
		public bool CanContinueOveruse { get; private set; }
		public string OveruseMessage { get; private set; }
		public string OveruseOverrideKey { get; private set; }
		public bool SimulatorEnabled { get; private set; }
		public DateTime InstallDate { get; private set; }

		// Nothing sets a trial: these keep their defaults.
		public bool ActiveTrial { get; private set; }
		public int DaysRunInTrial { get; private set; }
		public int TrialDaysRemaining { get; private set; }
		public DateTime TrialExpirationDate { get; private set; }
		public bool TrialExpired { get; private set; }
		public int TrialRunCount { get; private set; }

		public bool Entitled => AllowedModes.Contains(EffectiveMode);

		public bool IsOK => AttemptedMode == EntitledMode && Entitled;

		public string[] DebugInfo => QuoteForm(true, false).ToArray();

		public bool IsFreeMode() => LicenseExtensions.IsFree(this);
		public bool IsStdMode() => LicenseExtensions.IsStandard(this);
		public bool IsProMode() => LicenseExtensions.IsPro(this);
		public bool IsMaintenanceActive() => LicenseExtensions.IsMaintenanceActive(this);

		#endregion

		/// <summary>
		/// Checks the form of a key code: letters, digits and dashes, not empty. The form says
		/// nothing of what the key entitles to.
		/// </summary>
		public static bool JoinCondition(string licenseKey, out EditorInvoker parsedKey, out string error)
		{
			parsedKey = null;
			error = null;
			string code = (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
			if (code.Length == 0 || !code.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-'))
			{
				error = "The licence key is empty or holds characters other than letters, digits and dashes.";
				return false;
			}
			parsedKey = new EditorInvoker(code);
			return true;
		}

		/// <summary>
		/// Takes a key code and its holder. A key of the wrong form is marked InvalidKeyString.
		/// </summary>
		public void DisconnectCondition(string licenseKey, string username)
		{
			EditorInvoker parsed;
			string error;
			Username = username;
			if (!JoinCondition(licenseKey, out parsed, out error))
			{
				InvalidReason = InvalidReason.InvalidKeyString;
				MessageForUser = error;
				return;
			}
			InvalidReason = InvalidReason.None;
			LicenseKeyCode = parsed.KeyCode;
		}

		/// <summary>
		/// Takes the server's answer for a key. A bundle whose signature does not check out is not
		/// taken and changes nothing; a signed bundle that does not entitle ends any entitlement.
		/// </summary>
		public void SaveFunction(DirectoryList bundle, string licenseKey, string username)
		{
			if (bundle == null || !bundle.ValidSignature)
			{
				return;
			}
			ServerCheckPending = false;
			MessageForUser = bundle.Message;
			if (!Accepts(bundle, licenseKey))
			{
				Revoke();
				Apply(AttemptedMode);
				return;
			}

			m_Bundle = bundle;
			Source = EntitlementSource.Bundle;
			InvalidReason = InvalidReason.None;
			LicenseKeyCode = bundle.LicenseKey;
			Username = username;
			Email = bundle.Email;
			EntitledMode = bundle.Edition;
			AllowedModes = new List<LicenseStatusMode> { LicenseStatusMode.Free, bundle.Edition };
			IssueDate = bundle.RequestIssuedTime;
			ExpirationDate = bundle.Expiration;
			StopDate = bundle.StopDate;
			MaintenanceGoodThrough = bundle.MaintenanceExpiration;
			MaintenanceMessage = bundle.MaintenanceMessage;
			MaintenanceURL = bundle.MaintenanceUrl?.ToString();
			LicenseCount = bundle.LicenseCount;
			IsSubscription = bundle.IsSubscription;
			SubscriptionStatus = bundle.SubscriptionStatus;
			SubscriptionRenewalDate = bundle.SubRenew;
			OveruseMessage = bundle.OveruseMessage;
			OveruseOverrideKey = bundle.OveruseOverride;
			CanContinueOveruse = bundle.Overuse && bundle.CanOveruseOverride;
			// an overused licence runs in Free mode until the overuse is continued on the server
			Apply(bundle.Overuse ? LicenseStatusMode.Free : bundle.Edition);

			DateTime next = IsSubscription ? bundle.SubTerm : bundle.Expiration;
			m_Service.FreeFunction(bundle.RequestIssuedTime, DateTime.UtcNow, next);
			if (Applied)
			{
				m_Service.Scheduler.Schedule(next, () => Refresh(null));
			}
		}

		private bool Accepts(DirectoryList bundle, string licenseKey)
		{
			return bundle.ValidSignature
				&& bundle.KeyOK
				&& (bundle.Edition == LicenseStatusMode.Standard || bundle.Edition == LicenseStatusMode.Professional)
				&& !string.IsNullOrEmpty(MachineID) && string.Equals(bundle.MachineSpecificID, MachineID)
				&& !string.IsNullOrEmpty(licenseKey) && string.Equals(bundle.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase)
				&& !bundle.CloneStream
				&& !bundle.SearchStore
				&& !(bundle.IsSubscription && bundle.DisconnectCondition);
		}

		private void Revoke()
		{
			m_Bundle = null;
			Source = EntitlementSource.None;
			EntitledMode = LicenseStatusMode.Unknown;
			AllowedModes = new List<LicenseStatusMode>();
			CanContinueOveruse = false;
		}

		/// <summary>
		/// Records a failed server call on the licence.
		/// </summary>
		public void DetachConfig(Exception ex)
		{
			ExceptionBundle = new ExceptionBundle(ex);
			ServerCheckPending = true;
		}

		/// <summary>
		/// Validates the licence again: the bundle it holds must still entitle.
		/// </summary>
		public void CloneStream()
		{
			MachineID = MachineID ?? reasonEnabled;
			Apply(AttemptedMode == LicenseStatusMode.Unknown ? EffectiveMode : AttemptedMode);
		}

		/// <summary>
		/// Asks for an edition; the licence runs in it only when entitled to it, else in Free mode.
		/// </summary>
		public void Apply(LicenseStatusMode mode)
		{
			if (m_Bundle != null && !Accepts(m_Bundle, LicenseKeyCode))
			{
				Revoke();
			}
			AttemptedMode = mode;
			EffectiveMode = AllowedModes.Contains(mode) ? mode : LicenseStatusMode.Free;
		}

		/// <summary>
		/// Applies the licence as the service's current one and stores its effective edition. A
		/// licence with a key code gets its server checks from now on.
		/// </summary>
		public void TestXmlFile(LicenseStatusMode mode)
		{
			Apply(mode);
			Applied = true;
			m_Service.DisconnectCondition.ale = EffectiveMode;
			if (!string.IsNullOrEmpty(LicenseKeyCode))
			{
				m_Service.Scheduler.Schedule(m_Service.ClosePciture(DateTime.UtcNow), () => Refresh(null));
			}
		}

		/// <summary>
		/// Stores the edition to ask for at the next start, where it is checked like any other.
		/// </summary>
		public void AttachView(LicenseStatusMode mode)
		{
			m_Service.DisconnectCondition.ale = mode;
		}

		public void ContinueOveruse()
		{
			if (CanContinueOveruse)
			{
				m_Service.Scheduler.Schedule(DateTime.UtcNow, () => Refresh(OveruseOverrideKey));
			}
		}

		public void RefreshFromServer()
		{
			m_Service.Scheduler.Schedule(DateTime.UtcNow, () => Refresh(null));
		}

		/// <summary>
		/// One server check. After a failure the next one follows the service's back-off.
		/// </summary>
		private async Task Refresh(string overuseOverride)
		{
			if (m_Disposed || string.IsNullOrEmpty(LicenseKeyCode))
			{
				return;
			}
			try
			{
				var bundle = await m_Service.RebuildBuilder(LicenseKeyCode, Username, Email, false, overuseOverride).ConfigureAwait(false);
				SaveFunction(bundle, LicenseKeyCode, Username);
			}
			catch (Exception ex)
			{
				DetachConfig(ex);
				if (Applied && !m_Disposed)
				{
					m_Service.Scheduler.Schedule(m_Service.ClosePciture(DateTime.UtcNow), () => Refresh(null));
				}
			}
		}

		/// <summary>
		/// Lines describing the licence; the key code only with includeKey, the bundle's values
		/// only with incBundleValues.
		/// </summary>
		public IEnumerable<string> QuoteForm(bool incBundleValues, bool includeKey)
		{
			var lines = new List<string>
			{
				"ID=" + ID,
				"EffectiveMode=" + EffectiveMode,
				"EntitledMode=" + EntitledMode,
				"AttemptedMode=" + AttemptedMode,
				"Source=" + Source,
				"InvalidReason=" + InvalidReason,
				"Entitled=" + Entitled,
				"ServerCheckPending=" + ServerCheckPending
			};
			if (includeKey)
			{
				lines.Add("LicenseKeyCode=" + LicenseKeyCode);
			}
			if (incBundleValues && m_Bundle != null)
			{
				lines.Add(m_Bundle.RegisterCommand());
			}
			return lines;
		}

		public void Dispose()
		{
			m_Disposed = true;
		}
	}
}
