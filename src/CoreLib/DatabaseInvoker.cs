using System.Threading.Tasks;

namespace CoreLib
{
    internal sealed class DatabaseInvoker
    {
        internal static Task reasonEnabled;
    }
}
