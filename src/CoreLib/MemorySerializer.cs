/*
 * Holds one assembly-wide static Trait, null until some code assigns it.
 */
using MetaUI;

namespace CoreLib
{
    internal sealed class MemorySerializer
    {
        internal static Trait reasonEnabled;
    }
}
