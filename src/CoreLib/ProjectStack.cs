/*
 * Holds one assembly-wide static ExceptionLogState, null until some code assigns it.
 */
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    internal sealed class ProjectStack
    {
        internal static ExceptionLogState reasonEnabled;
    }
}
