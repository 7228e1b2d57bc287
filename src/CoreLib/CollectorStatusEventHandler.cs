/*
 * Defines a void callback that takes one ICollectorStatusEventArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void CollectorStatusEventHandler(ICollectorStatusEventArgs status);
}
