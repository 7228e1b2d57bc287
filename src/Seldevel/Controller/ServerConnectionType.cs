/*
 * Three ways to reach the server, Local, Service or TCP; Local is the zero default.
 */
namespace Seldevel.Controller
{
    using Remoting;

    public enum ServerConnectionType
    {
        Local,
        Service,
        TCP
    }
}
