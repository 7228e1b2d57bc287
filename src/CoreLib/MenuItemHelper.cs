/*
 * Holds one assembly-wide static IOException, null until some code assigns it.
 */
using System.IO;

namespace CoreLib
{
    internal sealed class MenuItemHelper
    {
        internal static IOException reasonEnabled;
    }
}
