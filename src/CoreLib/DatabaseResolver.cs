/*
 * Sealed class hidden from the debugger: every instance hashes to 0, and its text comes from
 * EditorOptions.RegisterCommand(1).
 */
using System.Diagnostics;

namespace CoreLib
{
    internal sealed class DatabaseResolver
    {
        [DebuggerHidden]
        public DatabaseResolver()
        {
        }

        [DebuggerHidden]
        public override int GetHashCode()
        {
            return 0;
        }

        [DebuggerHidden]
        public override string ToString()
        {
            return EditorOptions.RegisterCommand(1);
        }
    }
}
