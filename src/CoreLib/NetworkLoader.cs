/*
 * Holds one static Task yielding an ILicense, shared pending or completed across the assembly.
 */
using Seldevel.Licensing;
using System.Threading.Tasks;

namespace CoreLib
{
    internal sealed class NetworkLoader
    {
        internal static Task<ILicense> reasonEnabled;
    }
}
