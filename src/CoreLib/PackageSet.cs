/*
 * Interface returning an IPAddress and a ushort, each from a parameterless method.
 */
using System.Net;

namespace CoreLib
{
    public interface PackageSet
    {
        IPAddress RegisterCommand();
        ushort IncreaseConnection();
    }
}
