/*
 * Holds one assembly-wide static DeflateStream, null until some code assigns it.
 */
using System.IO.Compression;

namespace CoreLib
{
    internal sealed class PartitionLoader
    {
        internal static DeflateStream reasonEnabled;
    }
}
