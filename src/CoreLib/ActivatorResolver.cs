using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorResolver
    {
        /// <summary>
        /// Casts to DirectoryTree; a mismatched type throws InvalidCastException.
        /// </summary>
        internal static DirectoryTree RegisterCommand(object reasonEnabled)
        {
            return (DirectoryTree)reasonEnabled;
        }
    }
}
