/*
 * Holds one assembly-wide static GroupStream value shared by every caller.
 */
namespace CoreLib
{
    internal sealed class StreamResolver
    {
        internal static GroupStream reasonEnabled;
    }
}
