/*
 * Casts an object to an EventHandler of OutlineResolver; null passes through as null, and any
 * other type throws InvalidCastException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActionSettings
    {
        internal static EventHandler<OutlineResolver> RegisterCommand(object reasonEnabled)
        {
            return (EventHandler<OutlineResolver>)reasonEnabled;
        }
    }
}
