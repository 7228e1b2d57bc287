/*
 * An exception type that carries a message and can optionally wrap an earlier exception as its
 * cause.
 */
using System;

namespace CoreLib
{
    public class TemplateHelper : Exception
    {
        public TemplateHelper(string reasonEnabled) : base (reasonEnabled)
        {

        }

        /// <summary>
        /// The base Exception stores previousAddress as InnerException, which keeps the original
        /// failure's details.
        /// </summary>
        public TemplateHelper(string reasonEnabled, Exception previousAddress) : base (reasonEnabled, previousAddress)
        {

        }
    }
}
