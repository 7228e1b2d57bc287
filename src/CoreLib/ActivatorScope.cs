/*
 * Allocates an array of (string, object) value tuples of the given length, each element default
 * with both fields null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorScope
    {
        internal static ValueTuple<string, object>[] RegisterCommand(int reasonEnabled)
        {
            return new ValueTuple<string, object>[reasonEnabled];
        }
    }
}
