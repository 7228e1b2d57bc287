using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace CoreLib
{
    internal sealed class TreeNodeScope
    {
        /// <summary>
        /// Static CommentToken enumerator; its position is shared process-wide.
        /// </summary>
        internal static IEnumerator<CommentToken> reasonEnabled;
    }
}
