/*
 * Disposable interface with one cancellable async method taking two IPAddress values, three bytes,
 * an int and a byte array, yielding a StoreProvider.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    public interface OptionsProvider : IDisposable
    {
        Task<StoreProvider> RegisterCommand(IPAddress reasonEnabled, IPAddress previousAddress, byte dataMap, byte categoryEnabled, int lockCache, byte[] queryCollection, CancellationToken currentGenerator);
    }
}
