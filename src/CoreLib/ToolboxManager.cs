/*
 * Holds one assembly-wide static FunctionSettings value shared by every caller.
 */
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    internal sealed class ToolboxManager
    {
        internal static FunctionSettings reasonEnabled;
    }
}
