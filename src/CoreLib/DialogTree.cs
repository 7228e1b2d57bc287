/*
 * Extension that tests whether an exception is TException, or whether
 * SelectionStream.RegisterCommand finds an object whose RegisterCommand<TException> returns true.
 */
using System;

namespace CoreLib
{
    public static class DialogTree
    {
        public static bool RegisterCommand<TException>(this System.Exception exception) where TException : System.Exception
        {
            return (exception as TException) != null || (SelectionStream.RegisterCommand(exception) != null && SelectionStream.RegisterCommand(exception).RegisterCommand<TException>());
        }
    }
}
