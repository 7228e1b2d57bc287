/*
 * Resets a caller's Icon variable through its ref parameter to default(Icon).
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivityConverter
    {
        internal static void RegisterCommand(ref Icon reasonEnabled)
        {
            reasonEnabled = default(Icon);
        }
    }
}
