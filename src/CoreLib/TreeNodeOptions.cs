/*
 * Holds one static List of string shared across the assembly; every holder sees the same list.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using Utils;

namespace CoreLib
{
    internal sealed class TreeNodeOptions
    {
        internal static List<string> reasonEnabled;
    }
}
