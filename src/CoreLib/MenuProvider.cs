/*
 * Holds one assembly-wide static SentinelClient, null until some code assigns it.
 */
using MagHubClient;

namespace CoreLib
{
    internal sealed class MenuProvider
    {
        internal static SentinelClient reasonEnabled;
    }
}
