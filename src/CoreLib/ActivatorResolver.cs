using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorResolver
    {
        /// <summary>
        /// Casts to CloudConnectDeactivated; a mismatched type throws InvalidCastException.
        /// </summary>
        internal static CloudConnectDeactivated RegisterCommand(object reasonEnabled)
        {
            return (CloudConnectDeactivated)reasonEnabled;
        }
    }
}
