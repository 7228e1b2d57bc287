/*
 * Holds one assembly-wide static QueueStream value shared by every caller.
 */
using AngleSharp.Dom.Events;
using MimeKit;
using System.Collections.Concurrent;
using System.Net.Security;

namespace CoreLib
{
    internal sealed class WindowCollection
    {
        internal static QueueStream reasonEnabled;
    }
}
