/*
 * Disposable interface whose one method maps an IPAddress and a flag to a string array.
 */
using System;
using System.Net;

namespace CoreLib
{
    public interface MethodStream : IDisposable
    {
        string[] RegisterCommand(IPAddress reasonEnabled, bool previousAddress);
    }
}
