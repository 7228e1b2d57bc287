using System;
using System.Threading.Tasks;
using Remoting;
using System.Collections.Generic;
using Seldevel.Licensing;
using System.Linq;

namespace CoreLib
{
	public class EditorProvider : RemotableService, ILicenseService, IDisposable
	{
		#region Fields

		private EditorScope m_License;
		private Dictionary<string, EditorScope> m_IssuedLicenses = new Dictionary<string, EditorScope>();
		private ContextSite m_Context;
		private StoreType m_Properties;
		private Action<Exception> m_ErrorHandler;
		private int m_ConsecutiveHeartbeatErrors; // resets to zero once a successful heartbeat is obtained.
		private DateTime m_LastHeartbeatAttempt;
		private BookmarkConverter m_LicenseApplied;
		private DomainHelper m_LicenseLoader = new DomainHelper();
		private BookmarkConverter m_RemoteLicenseApplied;
		private Activity m_BundleReceived;
		private PaneInvoker m_MessageDialog = new LicenseServerClient();
		private ConnectionSet m_UrlJumpList = new ConnectionSet();
		private bool m_Notifications = true;

		public TimeSpan HeartbeatMaxWait = TimeSpan.FromSeconds(7);

		#endregion

		public EditorProvider(ContextSite context, IServerTransport asynctrans = null)
			: base(asynctrans, EditorOptions.RegisterCommand(64668), true)
		{
			Scheduler.RegisterCommand += OnScheduler_RegisterCommand;
			m_Context = context;

			if (context.ShowIcon != null)
			{
				foreach (var jumpItem in context.ShowIcon)
				{
					m_UrlJumpList.SaveFunction(jumpItem);
				}
			}

			m_License = new EditorScope(this);
			m_License.MachineID = PageInvoker.ProductInfo.QuoteForm;

			LicenseApplied += OnLicenseApplied;
		}

		public DomainHelper Scheduler
		{
			get { return m_LicenseLoader; }
			private set { m_LicenseLoader = value; }
		}

		public event Action<Exception> QuoteForm
		{
			add
			{
				m_ErrorHandler += value;
			}
			remove
			{
				m_ErrorHandler -= value;
			}
		}

		public bool ShowIcon => this.m_ConsecutiveHeartbeatErrors > 0;
		public LicenseStatusMode InsertToolbar => m_License.EffectiveMode;

		public ConnectionSet SearchStore => m_Notifications ? m_UrlJumpList : null;

		public ConnectionSet SaveFunction()
		{
			return m_UrlJumpList;
		}

		public StoreType DisconnectCondition
		{
			get
			{
				return m_Properties ?? (m_Properties = m_Context.IncreaseConnection() ?? new StoreType());
			}
		}

		/// <summary>
		/// Raised when a license is applied.
		/// </summary>
		public event BookmarkConverter LicenseApplied
		{
			add
			{
				m_LicenseApplied += value;
			}
			remove
			{
				m_LicenseApplied -= value;
			}
		}

		/// <summary>
		/// Raised whenever LicenseApplied is raised.
		/// </summary>
		public event BookmarkConverter RemoteLicenseApplied
		{
			add
			{
				m_RemoteLicenseApplied += value;
			}
			remove
			{
				m_RemoteLicenseApplied -= value;
			}
		}

		public event Activity CloneStream
		{
			add
			{
				m_BundleReceived += value;
			}
			remove
			{
				m_BundleReceived -= value;
			}
		}

		public LicenseStatusMode ProcessResource
		{
			get
			{
				return (m_Properties = m_Properties ?? m_Context.IncreaseConnection()).ale;
			}
		}

		/// <summary>
		/// Validates the stored license again and applies it with its effective mode.
		/// </summary>
		private void ReplaceNode()
		{
			var license = this.ValidateLicense();
			this.ApplyLicense(license.ID, license.EffectiveMode);
		}

		/// <summary>
		/// Sets the handler used for prompts and messages.
		/// </summary>
		/// <param name="dialogs"></param>
		public void ReduceControl(PaneInvoker dialogs)
		{
			m_MessageDialog = dialogs;
		}

		/// <summary>
		/// Enables or disables access to the url jump list through SearchStore.
		/// </summary>
		/// <param name="allow"></param>
		public void SearchProcess(bool allow)
		{
			m_Notifications = allow;
		}

		public void SelectEmulator(string overrideId)
		{
			EditorScope.reasonEnabled = overrideId;
		}

		public void JoinCondition(ReferenceStream reader)
		{
			m_UrlJumpList.SaveFunction(reader);
		}

		/// <summary>
		/// Checks whether a string can be parsed as a license key.
		/// </summary>
		public bool CanApplyLicenseKey(string licenseKey, out EditorInvoker parsedKey, out string error)
		{
			return EditorScope.JoinCondition(licenseKey, out parsedKey, out error);
		}

		/// <summary>
		/// Gets the current license.
		/// </summary>
		/// <returns></returns>
		public ILicense GetCurrent()
		{
			return m_License;
		}

		/// <summary>
		/// Returns a remote wrapper of the current license.
		/// </summary>
		public ILicense DetachForm()
		{
			return new RemoteLicense(m_License);
		}

		/// <summary>
		/// Validates the license key carried in a power-up url.
		/// </summary>
		public Task<ILicense> HandlePowerUpUrl(Uri uri)
		{
			var query = OutlineQueue.RegisterCommand(uri.Query);

			string key = query[EditorOptions.RegisterCommand(64480)];
			string md5 = query[EditorOptions.RegisterCommand(64487)];

			if (VectorEventArgs.RegisterCommand(uri.Host, EditorOptions.RegisterCommand(64496)) || key == null || md5 == null)
			{
				throw new ArgumentException(EditorOptions.RegisterCommand(64507));
			}

			return ValidateLicenseKey(key, md5, null, WindowLoader.reasonEnabled);
		}

		public void CloseOutline(LicenseStatusMode state)
		{
			DisconnectCondition.ale = state;
			m_Context.RegisterCommand(m_Properties);
		}

		private EditorScope ResolveSolution(string licenseID)
		{
			EditorScope license;
			if (!m_IssuedLicenses.TryGetValue(licenseID, out license))
			{
				throw new Exception(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64582), licenseID));
			}
			return license;
		}

		/// <summary>
		/// Continues overuse of the given license.
		/// </summary>
		/// <param name="licenseID"></param>
		public void ContinueOveruse(string licenseID)
		{
			ResolveSolution(licenseID).ContinueOveruse();
		}

		/// <summary>
		/// Refreshes the given license from the server.
		/// </summary>
		/// <param name="licenseID"></param>
		public void RefreshFromServer(string licenseID)
		{
			ResolveSolution(licenseID).RefreshFromServer();
		}

		/// <summary>
		/// Called to instruct service to use a registered license.
		/// </summary>
		public void ApplyLicense(string licenseID, LicenseStatusMode mode)
		{
			EditorScope license = this.ResolveSolution(licenseID);

			if (mode == LicenseStatusMode.Unknown)
			{
				mode = this.DisconnectCondition.ale;
			}

			license.TestXmlFile(mode);
			m_License = license;

			m_Context.RegisterCommand(m_Properties);

			m_LicenseApplied?.Invoke(license);
		}

		public void ApplyLicenseOnRestart(string licenseID, LicenseStatusMode mode)
		{
			EditorScope license;
			if (!m_IssuedLicenses.TryGetValue(licenseID, out license))
			{
				throw new Exception(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64582), licenseID));
			}

			license.AttachView(mode);
			m_Context.RegisterCommand(m_Properties);
		}

		/// <summary>
		/// Changes the effective mode of the last loaded license.
		/// </summary>
		public ILicense ChangeEffectiveMode(LicenseStatusMode mode)
		{
			this.m_License.Apply(mode);
			return this.m_License;
		}

		/// <summary>
		/// Creates and validates a new license instance.
		/// </summary>
		public ILicense ValidateLicense()
		{
			var license = new EditorScope(this);
			license.CloneStream();
			return license;
		}
		#region Handlers
		public async void DetachConfig(string licenseKey, string username, string email)
		{
			try
			{
				var license = await this.ValidateLicenseKey(licenseKey, username, email, WindowLoader.reasonEnabled).ConfigureAwait(false);

				AllocateForm(license);
			}
			catch (Exception ex)
			{
				this.m_ErrorHandler?.Invoke(ex);
			}
		}

		/// <summary>
		/// Validates license string from the string, and if valid, returns
		/// the valid license
		/// </summary>
		public async Task<ILicense> ValidateLicenseKey(string licenseKey, string username, string email, string overuseOverride)
		{
			if (licenseKey != null)
			{
				licenseKey = licenseKey.Trim().ToUpper();
			}
			else
			{
				licenseKey = string.Empty;
			}

			ILicense invalidLicense = null;
			var invalidLic = new EditorScope(this);

			invalidLic.DisconnectCondition(licenseKey, username);

			if (invalidLic.InvalidReason == InvalidReason.InvalidKeyString || invalidLic.InvalidReason == InvalidReason.WrongProduct)
			{
				// Handle error licenses
				invalidLicense = invalidLic;
			}
			else
			{
				var task = this.DisposeWindow(licenseKey, username, email, overuseOverride);

				if (invalidLic.Entitled)
				{
					// Use the local license, but fire off an async query to see if there is a new license. Wait a few seconds looking for a new license.
					Task delay = Task.Delay(TimeSpan.FromSeconds(2));
					if (await Task.WhenAny(task, delay).ConfigureAwait(false) == delay)
					{
						// no answer in time: keep the local license
						this.CloseNode(task);
						invalidLicense = invalidLic;
					}
				}

				if (invalidLicense == null)
				{
					// else wait indefinitely
					var license = await task.ConfigureAwait(false);

					invalidLicense = license;
					if (invalidLicense.Source != EntitlementSource.Bundle)
					{
						invalidLic.ExceptionBundle = invalidLicense.ExceptionBundle;
						invalidLicense = invalidLic;
					}
				}
			}
			return invalidLicense;
		}

		private async Task<ILicense> DisposeWindow(string licenseKey, string username, string email, string ovr = null)
		{
			var license = new EditorScope(this);
			license.MachineID = PageInvoker.ProductInfo.QuoteForm;

			try
			{
				var client = await this.RebuildBuilder(
					licenseKey: licenseKey,
					customerName: username,
					customerEmail: email,
					throwIfNotCached: false,
					recordKey: ovr
					).ConfigureAwait(false);

				if (client != null)
				{
					license.SaveFunction(client, licenseKey, username);
				}
			}
			catch (Exception ex)
			{
				if (OutlineStream.RegisterCommand(ex) == null)
				{
					this.m_ErrorHandler?.Invoke(ex);
				}
				license.DetachConfig(ex);
			}
			return license;
		}

		private async void CloseNode(Task<ILicense> task)
		{
			try
			{
				var license = await task.ConfigureAwait(false);
				//don't cache errors or live licenses, since we loaded the local license already.
				if (license.Source == EntitlementSource.Bundle)
				{
					AllocateForm(license);
				}
			}
			catch (Exception ex)
			{
				this.m_ErrorHandler?.Invoke(ex);
			}
		}

		/// <summary>
		/// Gets the license xml for given key.
		/// </summary>
		/// <param name="licenseKey"></param>
		/// <param name="customerName"></param>
		/// <param name="customerEmail"></param>
		/// <param name="throwIfNotCached"></param>
		/// <param name="recordKey"></param>
		/// <returns></returns>
		public async Task<DirectoryList> RebuildBuilder(
			string licenseKey, 
			string customerName, 
			string customerEmail, 
			bool throwIfNotCached, 
			string recordKey = null)
		{
			var query = new Dictionary<string, string>();
			query[EditorOptions.RegisterCommand(62399)] = licenseKey;
			query[EditorOptions.RegisterCommand(153011)] = customerName;
			query[EditorOptions.RegisterCommand(153026)] = PageInvoker.ProductInfo.QuoteForm;
			query[EditorOptions.RegisterCommand(101012)] = PageInvoker.RegisterCommand.QuoteForm;
			query[EditorOptions.RegisterCommand(153043)] = BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(153050), PageInvoker.RegisterCommand.Platform);
			query[EditorOptions.RegisterCommand(63838)] = customerEmail;
			if (!string.IsNullOrEmpty(recordKey))
			{
				query[recordKey] = EditorOptions.RegisterCommand(63815);
			}
			if (!throwIfNotCached)
			{
				query[EditorOptions.RegisterCommand(153075)] = GroupManager.RegisterCommand(PageInvoker.ProductInfo.RegisterCommand, EditorOptions.RegisterCommand(153088), PageInvoker.ProductInfo.IncreaseConnection);
			}

			var content = string.Empty;
			Exception lastError = null;

			try
			{
				var elapsed = AspectResolver.RegisterCommand(DateTime.UtcNow, this.m_LastHeartbeatAttempt);
				if (ToolboxStream.RegisterCommand(elapsed, this.HeartbeatMaxWait))
				{
					await Task.Delay(LineHelper.RegisterCommand(this.HeartbeatMaxWait, elapsed)).ConfigureAwait(false);
				}
				this.m_LastHeartbeatAttempt = DateTime.UtcNow;
				content = await m_MessageDialog.RegisterCommand(query).ConfigureAwait(false);
				this.m_ConsecutiveHeartbeatErrors = 0;
			}
			catch (Exception ex)
			{
				lastError = ex;
			}

			if (lastError != null)
			{
				m_ConsecutiveHeartbeatErrors++;
				await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
				throw new FormEventArgs(lastError);
			}

			return DirectoryList.SearchProcess(content, EditorScope.reasonEnabled, true);
		}
		#endregion

		public void FreeFunction(DateTime minDate, DateTime lastValidationDate, DateTime nextValidationDate)
		{
			m_UrlJumpList.ReduceControl(minDate, lastValidationDate, nextValidationDate);
		}

		public void AllocateForm(ILicense license)
		{
			m_BundleReceived?.Invoke(license);
		}

        #region Public Methods

        /// <summary>
        /// Registers license in the list of licenses that can be instantiated.
        /// </summary>
        /// <param name="license"></param>
        public void ListRegistry(EditorScope license)
		{
			m_IssuedLicenses.Add(license.ID, license);
		}

		/// <summary>
		/// Returns the next heartbeat datetime depending on the number of consecutive heartbeat errors.
		/// </summary>
		/// <param name="nextValidationDate"></param>
		/// <returns></returns>
		public DateTime ClosePciture(DateTime nextValidationDate)
		{
			// retry time from now: 5 minutes plus 10 minutes per consecutive error (counting at most 100 errors)
			int extraTime = 5 + (Math.Min(m_ConsecutiveHeartbeatErrors, 100) * 10);
			var newValidationTime = DateTime.UtcNow.AddMinutes(extraTime);

			if (!ResourceTable.RegisterCommand(nextValidationDate, newValidationTime))
			{
				return nextValidationDate;
			}
			else
			{
				return newValidationTime;
			}
		}

		#endregion

		#region Query methods
		/// <summary>
		/// Calls the delegate for getting string input.
		/// </summary>
		/// <param name="prompt"></param>
		/// <param name="getChars"></param>
		/// <returns></returns>
		public Task<string> TestXmlFile(string prompt, bool getChars)
		{
			return m_MessageDialog.IncreaseConnection(prompt, getChars);
		}

		public Task AttachView(string text)
		{
			return m_MessageDialog.QuoteForm(text);
		}

        #endregion

        public void LoadEmulator()
		{
			if (this.m_Properties != null)
			{
				this.m_Properties = this.m_Context.IncreaseConnection();
			}
		}


		public override void Dispose()
		{
			base.Dispose();

			m_License?.Dispose();
		}

		public string[] GetDebugInfo(bool incBundleValues = true, bool includeKey = true)
		{
			var list = new List<string>();
			var license = (EditorScope)GetCurrent();
			list.AddRange(license.QuoteForm(incBundleValues, includeKey));
			list.Add(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64647), this.Scheduler.SearchStore()));
			return list.ToArray();
		}

		#region event escalation methods

		private void OnScheduler_RegisterCommand(Exception ex)
		{
			m_ErrorHandler?.Invoke(ex);
		}

		private void OnLicenseApplied(ILicense e)
		{
			m_RemoteLicenseApplied?.Invoke(e);
		}

		#endregion
	}
}
