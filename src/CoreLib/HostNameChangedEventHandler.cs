/*
 * Defines a void callback that takes one IHostNameResolutionArgs argument.
 */
using Seldevel.Model;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CoreLib
{
    public delegate void HostNameChangedEventHandler(IHostNameResolutionArgs args);
}
