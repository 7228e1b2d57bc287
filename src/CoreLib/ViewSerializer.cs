using System;

namespace CoreLib
{
    internal sealed class ViewSerializer
    {
        internal static RuntimeTypeHandle RegisterCommand()
        {
            // typeof(void) still has a valid handle, but no instance of it can exist.
            return typeof(void).TypeHandle;
        }
    }
}
