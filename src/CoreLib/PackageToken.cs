using System;

namespace CoreLib
{
    /// <summary>
    /// Provides an exception for an invalid package format
    /// </summary>
    public class PackageToken : Exception
    {
        /// <summary>
        /// Constructs a new bad format instance with the specified exception reason
        /// </summary>
        /// <param name="msg">The message describing the reason for the exception</param>
        public PackageToken(string msg) : base(msg)
        {
        }
    }
}
