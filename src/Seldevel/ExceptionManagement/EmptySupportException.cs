/*
 * Exception whose only constructor sets an empty message.
 */
using System;

namespace Seldevel.ExceptionManagement
{
    public class EmptySupportException : System.Exception
    {
        public EmptySupportException() : base(string.Empty) { }
    }
}
