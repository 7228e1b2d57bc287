/*
 * Exposes only the StrandedServerException event, typed by a CoreLib delegate.
 */
namespace Seldevel.ExceptionManagement
{
    using CoreLib;

    public interface IBoundaryExceptionService
    {
        event StrandedServerExceptionEventHandler StrandedServerException;
    }
}
