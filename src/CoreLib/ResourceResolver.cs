/*
 * Holds one static BatchUpdateMessage enumerator whose position is shared by every caller.
 */
using MagHubShared.Messaging.Messages.SentinelMessages;
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class ResourceResolver
    {
        internal static IEnumerator<BatchUpdateMessage> reasonEnabled;
    }
}
