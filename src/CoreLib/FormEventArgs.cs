using System;

namespace CoreLib
{
	/// <summary>
	/// A failed call to the licence server, wrapping the failure as InnerException. The licence
	/// service records it on the licence instead of reporting it as an error.
	/// </summary>
	public class FormEventArgs : Exception
	{
		public FormEventArgs(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}
	}
}
