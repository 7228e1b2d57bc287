/*
 * Wraps a failed server call under a fixed message from EditorOptions.RegisterCommand.
 */
using System;


namespace CoreLib
{
    public class ServerCallException : Exception
    {
        public ServerCallException(Exception innerException):base( EditorOptions.RegisterCommand(60759), innerException )
        {

        }
    }
}
