/*
 * Holds one static List of int shared across the assembly, null until assigned; every holder sees
 * the same list.
 */
using MagHubShared.SessionSyncState;
using Seldevel.Controller;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Utils;

namespace CoreLib
{
    internal sealed class QueueResolver
    {
        internal static List<int> reasonEnabled;
    }
}
