/*
 * Holds one assembly-wide static ContextScope value shared by every caller.
 */
namespace CoreLib
{
    internal sealed class ToolbarService
    {
        internal static ContextScope reasonEnabled;
    }
}
