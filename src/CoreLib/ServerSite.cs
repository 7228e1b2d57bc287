/*
 * Holds one static HttpClient shared by the assembly, null until assigned.
 */
using System.Net.Http;

namespace CoreLib
{
    internal sealed class ServerSite
    {
        internal static HttpClient reasonEnabled;
    }
}
