/*
 * Holds one assembly-wide static ActivityEventArgsSelectionType value shared by all callers.
 */
using System.Security.Cryptography;
using Utils;

namespace CoreLib
{
    internal sealed class PathFactory
    {
        internal static ActivityEventArgsSelectionType reasonEnabled;
    }
}
