/*
 * Carries exception reports across a remoting boundary. The server-side service marks each
 * received ExceptionBundle as a boundary exception and raises StrandedServerException, and the
 * client proxy subscribes and unsubscribes handlers to that event by name on the remote object.
 */
using System.Runtime.Serialization.Json;
using Remoting;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    /// <summary>
    /// Receives exception reports sent to the server and raises them as events.
    /// </summary>
    public class TextFileProvider : RemotableService, IBoundaryExceptionService
    {
        /// <summary>
        /// Registered with the base under the StrandedServerException name, which the proxy's event
        /// accessors also use.
        /// </summary>
        public TextFileProvider(IServerTransport server) : base(server, "StrandedServerException", true)
        {
        }

        public event StrandedServerExceptionEventHandler StrandedServerException;

        public void RegisterCommand(ExceptionBundle request)
        {
            // The flag is set before raising, so every handler sees the bundle as coming from the
            // service boundary.
            request.WasServiceBoundaryException = true;
            StrandedServerException(request);
        }


    }

    /// <summary>
    /// Client-side proxy for the exception report service.
    /// </summary>
    [ConstructClass(ConstructType.AnonymousClass)]
    public class QueueEventArgs : Remotable, IBoundaryExceptionService
    {
        public QueueEventArgs(string objectName, IClientTransport client) : base(objectName, client) { }

        public event StrandedServerExceptionEventHandler StrandedServerException
        {
            add
            {
                base.SubscribeEvent(value, "StrandedServerException");
            }
            remove
            {
                base.UnsubscribeEvent(value, "StrandedServerException");
            }
        }
    }
}
