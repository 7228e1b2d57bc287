using System;

namespace CoreLib
{
    internal sealed class VectorEventArgs
    {
        /// <summary>
        /// C# string != compares values ordinally, not references, so two separately built equal
        /// strings return false. Null against null is false, and null against "" is true.
        /// </summary>
        internal static Boolean RegisterCommand(String parent, String userCell)
        {
            return parent != userCell;
        }
    }
}
