using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActionInvoker
    {
        /// <summary>
        /// Casts to Action&lt;Host&gt;; any other type throws InvalidCastException.
        /// </summary>
        internal static Action<Host> RegisterCommand(object reasonEnabled)
        {
            return (Action<Host>)reasonEnabled;
        }
    }
}
