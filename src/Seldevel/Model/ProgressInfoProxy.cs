using System.Reflection;
using CoreLib;
using Remoting;

namespace Seldevel.Model
{
	/// <summary>
	/// Client side of a ProgressInfo: the LoaderID travels, progress events and Cancel go to the
	/// server object by its contract ID.
	/// </summary>
	[ConstructClass(ConstructType.MarshalByValue)]
	public class ProgressInfoProxy : Remotable, IProgressInfo
	{
		public ProgressInfoProxy()
		{
		}

		public static implicit operator ProgressInfoProxy(ProgressInfo progressInfo)
		{
			return new ProgressInfoProxy { ContractID = progressInfo.ContractID, LoaderID = progressInfo.LoaderID };
		}

		/// <summary>
		/// A proxy cannot be turned back into the server object; this conversion always yields null.
		/// </summary>
		public static implicit operator ProgressInfo(ProgressInfoProxy proxy)
		{
			return null;
		}

		public event AssistantType ProgressChanged
		{
			add { base.SubscribeEvent(value, "ProgressChanged"); }
			remove { base.UnsubscribeEvent(value, "ProgressChanged"); }
		}

		public string LoaderID { get; set; }

		public void Cancel()
		{
			this.DoRemoteFunction(MethodBase.GetCurrentMethod(), null);
		}
	}
}
