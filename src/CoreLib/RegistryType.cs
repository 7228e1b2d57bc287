/*
 * Callback receiving an Action argument and returning nothing.
 */
using System;

namespace CoreLib
{
    public delegate void RegistryType(Action action);
}
