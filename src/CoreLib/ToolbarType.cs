/*
 * A custom exception type whose constructors pass their arguments straight to Exception.
 */
using System;

namespace CoreLib
{
	public class ToolbarType : Exception
	{
		public ToolbarType()
		{
		}

		public ToolbarType(string reasonEnabled) : base(reasonEnabled)
		{
		}

		/// <summary>
		/// The second argument becomes InnerException, keeping the earlier failure.
		/// </summary>
		public ToolbarType(string reasonEnabled, Exception previousAddress) : base(reasonEnabled, previousAddress)
		{
		}
	}
}
