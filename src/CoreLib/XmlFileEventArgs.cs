using System;

namespace CoreLib
{
    internal sealed class XmlFileEventArgs
    {
        /// <summary>
        /// Array covariance means an object[] that holds only strings still fails this cast; only
        /// real string arrays pass.
        /// </summary>
        internal static String[] RegisterCommand(Object parent)
        {
            return (String[])parent;
        }
    }
}
