/*
 * Holds one assembly-wide static StoreToken, null until some code assigns it.
 */
using MetaUI;

namespace CoreLib
{
    internal sealed class MethodList
    {
        internal static StoreToken reasonEnabled;
    }
}
