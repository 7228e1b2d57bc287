/*
 * Exposes a count, a batch Task, the last status message, a CancellationTokenSource and four
 * events, three of them carrying message strings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    public interface ToolboxConverter
    {
        int Count { get; }
        Task BatchTask { get; }
        string LastStatusMessage { get; }
        event AssistantType RegisterCommand;
        event VectorResolver IncreaseConnection;
        event VectorFactory QuoteForm;
        event StoreAttribute ShowIcon;
        CancellationTokenSource CancelToken { get; }
    }
}
