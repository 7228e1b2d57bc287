/*
 * Exception thrown when the settings file lock cannot be acquired in time.
 */
using System;
using CoreLib;
using Seldevel.Common;

namespace CoreLib
{
	public class FileLockException : Exception
	{
		public FileLockException(string message) : base(message) { }
	}
}
