/*
 * Custom exception type whose three constructors only pass an optional message and inner exception
 * to Exception.
 */
using System;

namespace CoreLib
{
	public class PaneInfo:Exception
	{
		public PaneInfo()
		{
		}

		public PaneInfo(string reasonEnabled) :base(reasonEnabled)
		{
		}

		public PaneInfo(string reasonEnabled, Exception previousAddress) :base(reasonEnabled, previousAddress)
		{
		}
	}
}
