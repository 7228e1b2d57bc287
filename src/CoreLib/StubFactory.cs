/*
 * Holds one static Task yielding a bool, shared across the assembly.
 */
using Seldevel.Alerts;
using Seldevel.Model;
using System.Threading.Tasks;

namespace CoreLib
{
    internal sealed class StubFactory
    {
        internal static Task<bool> reasonEnabled;
    }
}
