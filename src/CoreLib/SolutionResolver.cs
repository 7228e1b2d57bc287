/*
 * Holds one assembly-wide static MagnetoClient, null until some code assigns it.
 */
using MagHubClient;

namespace CoreLib
{
    internal sealed class SolutionResolver
    {
        internal static MagnetoClient reasonEnabled;
    }
}
