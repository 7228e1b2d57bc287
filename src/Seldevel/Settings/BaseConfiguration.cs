/*
 * Per-profile base settings holding a name, an ID and a lazily created shared configuration that
 * the Shared property never returns as null.
 */
using Remoting;
using MetaUI;
using Seldevel.Common;

namespace Seldevel.Settings
{
	[ConstructClass(ConstructType.Base)]
	public class BaseConfiguration : SettingsBase, IBaseConfiguration
	{
		protected SharedConfiguration _shared;

		/// <summary>
		/// Constructor.
		/// </summary>
        
        public BaseConfiguration() {}

        #region Base Properties (Per Profile Configs)

		/// <summary>
		/// Name of this configuration.
		/// </summary>

		[Setting("Default Settings", ProductOS.NotSpecified, true)]
		public string Name
		{
			get;
			set;
		}

		[Setting]
		public string ID
		{
			get;
			set;
		}

		#endregion
        
        #region Child Shared Settings

		/// <summary>
		/// Settings that are shared between Shell and client.
		/// </summary>

		public virtual ISharedSettings Shared
		{
			get
			{
				if (_shared == null)
					_shared = new SharedConfiguration();

				return _shared;
			}
			// A null value or one that is not a SharedConfiguration is replaced by a fresh
			// instance, so callers reading Shared afterwards still get an object.
			set
			{
				_shared = value as SharedConfiguration;

				if (_shared == null)
					_shared = new SharedConfiguration();
			}
		}

		#endregion
	}
}
