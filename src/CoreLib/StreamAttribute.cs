/*
 * Holds one assembly-wide static int array, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class StreamAttribute
    {
        internal static int[] reasonEnabled;
    }
}
