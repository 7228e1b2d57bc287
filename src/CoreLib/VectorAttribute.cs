/*
 * Holds one static FileStream shared by every caller in the assembly.
 */
using System.IO;

namespace CoreLib
{
    internal sealed class VectorAttribute
    {
        internal static FileStream reasonEnabled;
    }
}
