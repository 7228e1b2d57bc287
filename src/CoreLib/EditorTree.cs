/*
 * Computes a 32-bit FNV-1a hash of a string by mixing each UTF-16 char into the offset basis and
 * multiplying by the FNV prime, with wraparound; null hashes to zero and empty hashes to the
 * basis.
 */
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class EditorTree
    {
        internal static uint RegisterCommand(string reasonEnabled)
        {
            var current = default(uint);
            if (reasonEnabled != null)
            {
                current = 2166136261u;
                var registeringCount = 0;
                while (registeringCount < reasonEnabled.Length)
                {
                    current = (reasonEnabled[registeringCount] ^ current) * 16777619u;
                    registeringCount++;
                }
            } return current;
        }
    }
}
