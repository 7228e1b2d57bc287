using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class DialogDesigner
    {
        internal static IEnumerable<FileSite> reasonEnabled;
    }
}
