/*
 * Returns a key/value pair array's length as a UIntPtr by way of uint; a null array throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActionLayout
    {
        internal static UIntPtr RegisterCommand(KeyValuePair<string, object>[] reasonEnabled)
        {
            return (UIntPtr)(uint)reasonEnabled.Length;
        }
    }
}
