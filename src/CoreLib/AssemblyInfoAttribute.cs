/*
 * Declares an attribute that takes one string argument and ignores it.
 */
using System;

namespace CoreLib
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
