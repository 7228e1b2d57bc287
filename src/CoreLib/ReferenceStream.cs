/*
 * Interface returning a byte array, accepting a byte array, and exposing an EncryptionKey string.
 */
using Seldevel.Persistence;

namespace CoreLib
{
    public interface ReferenceStream
    {
        byte[] RegisterCommand();
        void IncreaseConnection(byte[] reasonEnabled);
        string EncryptionKey { get; }
    }
}
