/*
 * Returns the runtime type handle of AddinService through a static method taking no arguments.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivityDesigner
    {
        internal static RuntimeTypeHandle RegisterCommand()
        {
            return typeof(AddinService).TypeHandle;
        }
    }
}
