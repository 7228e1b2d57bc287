/*
 * Holds one assembly-wide static ICollectorSessionData, null until assigned.
 */
using System.Collections.Concurrent;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    internal sealed class WindowSet
    {
        internal static ICollectorSessionData reasonEnabled;
    }
}
