/*
 * Holds one assembly-wide static Action of AttachToken, null until assigned.
 */
using Seldevel.Alerts.Actions;
using System;

namespace CoreLib
{
    internal sealed class PageSite
    {
        internal static Action<AttachToken> reasonEnabled;
    }
}
