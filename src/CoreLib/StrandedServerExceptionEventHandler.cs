/*
 * Defines a void callback that receives one ExceptionBundle argument.
 */
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public delegate void StrandedServerExceptionEventHandler(ExceptionBundle exBundle);
}
