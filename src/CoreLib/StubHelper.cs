/*
 * Holds one assembly-wide static ComponentTree array, null until assigned.
 */
namespace CoreLib
{
    internal sealed class StubHelper
    {
        internal static ComponentTree[] reasonEnabled;
    }
}
