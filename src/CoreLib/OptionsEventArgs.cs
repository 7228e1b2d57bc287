/*
 * Holds one static List of MagnetoSessionSyncState shared across the assembly.
 */
using MagHubShared.SessionSyncState;

using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class OptionsEventArgs
    {
        internal static List<MagnetoSessionSyncState> reasonEnabled;
    }
}
