/*
 * Exception built from a server's JSON exception report, exposing the parsed ExceptionBundle and
 * its display message.
 */
using System;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class PartitionResolver : Exception
    {

        /// <summary>
        /// A null result or any deserialization failure yields a bundle for a new exception that
        /// wraps the error and keeps the raw text under Data["Data"], so Bundle is set either way.
        /// </summary>
        public PartitionResolver(string message, string serialization) : base(message)
        {
            try
            {
                Bundle = JsonConvert.DeserializeObject<ExceptionBundle>(serialization)
                    ?? throw new JsonSerializationException("Empty exception report from server");
            }
            catch (Exception e)
            {
                var e2 = new Exception("Failed to deserialize exception report from server", e);

                e2.Data["Data"] = serialization;

                Bundle = new ExceptionBundle(e2);
            }
        }

        private ExceptionBundle _bundle;

        public ExceptionBundle Bundle
        {
            get => _bundle;
            private set { _bundle = value; }
        }

        /// <summary>
        /// Matches on the full type name string held in the bundle, not on a runtime type.
        /// </summary>
        public bool RegisterCommand<TException>() where TException : Exception
        {
            return Bundle.ExceptionType == typeof(TException).FullName;
        }

        /// <summary>
        /// Override and wrap the exception message
        /// </summary>
        public override string Message => Bundle?.DisplayMessage ?? base.Message;

        /// <summary>
        /// Walks the InnerException chain and returns the first PartitionResolver found, or null if
        /// there is none.
        /// </summary>
        public static PartitionResolver IncreaseConnection(Exception exception)
        {
            if ((exception as PartitionResolver) != null) return exception as PartitionResolver;
            if (exception.InnerException != null) return PartitionResolver.IncreaseConnection(exception.InnerException);
            return null;
        }
    }
}
