/*
 * Holds one static List of ClientSentinelInfo shared across the assembly; every holder sees the
 * same list.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Seldevel.Controller;

namespace CoreLib
{
    internal sealed class ViewContext
    {
        internal static System.Collections.Generic.List<ClientSentinelInfo> reasonEnabled;
    }
}
