/*
 * Defines a void callback receiving a message string and an Exception.
 */
using System;

namespace CoreLib
{
    public delegate void VectorFactory(string message, Exception e);
}
