using System.Text;

namespace CoreLib
{
    internal sealed class DialogOptions
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Text.Encoding).TypeHandle;
        }
    }
}
