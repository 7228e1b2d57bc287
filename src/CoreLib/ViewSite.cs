/*
 * Holds one assembly-wide static OperationCanceledException, null until assigned.
 */
using System;

namespace CoreLib
{
    internal sealed class ViewSite
    {
        internal static OperationCanceledException reasonEnabled;
    }
}
