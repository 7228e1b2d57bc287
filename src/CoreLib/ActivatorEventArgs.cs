/*
 * Casts an object to HttpWebResponse, returning null for null and throwing InvalidCastException
 * for any other type.
 */
using System.Net;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CoreLib
{
    internal sealed class ActivatorEventArgs
    {
        internal static HttpWebResponse RegisterCommand(object reasonEnabled)
        {
            return (HttpWebResponse)reasonEnabled;
        }
    }
}
