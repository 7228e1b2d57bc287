/*
 * Defines a void callback that receives an Exception and returns nothing.
 */
using System;

namespace CoreLib
{
    public delegate void CloudConnectExceptionEventHandler(Exception ex);
}
