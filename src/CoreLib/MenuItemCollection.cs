/*
 * Holds one assembly-wide static MethodBase, null until some code assigns it.
 */
using System.Reflection;

namespace CoreLib
{
    internal sealed class MenuItemCollection
    {
        internal static MethodBase reasonEnabled;
    }
}
