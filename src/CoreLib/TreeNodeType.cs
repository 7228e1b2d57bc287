/*
 * Holds one assembly-wide static CloudServerSettings value shared by every caller.
 */
using Seldevel.Settings.Server;
using System.Data.SqlClient;

namespace CoreLib
{
    internal sealed class TreeNodeType
    {
        internal static CloudServerSettings reasonEnabled;
    }
}
