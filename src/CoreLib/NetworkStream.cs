/*
 * Holds one assembly-wide static byte array, null until some code assigns it.
 */
namespace CoreLib
{
    internal sealed class NetworkStream
    {
        internal static byte[] reasonEnabled;
    }
}
