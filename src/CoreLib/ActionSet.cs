/*
 * Allocates an IHost array of the given length with null entries; a negative length throws
 * OverflowException.
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActionSet
    {
        internal static Seldevel.Model.IHost[] RegisterCommand(int reasonEnabled)
        {
            return new Seldevel.Model.IHost[reasonEnabled];
        }
    }
}
