/*
 * Holds one assembly-wide static Semaphore, null until some code assigns it.
 */
using System.Threading;

namespace CoreLib
{
    internal sealed class MethodAttribute
    {
        internal static Semaphore reasonEnabled;
    }
}
