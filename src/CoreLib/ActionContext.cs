/*
 * Returns the runtime type handle of ushort through a static method taking no arguments.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActionContext
    {
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(ushort).TypeHandle;
        }
    }
}
