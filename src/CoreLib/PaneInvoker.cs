/*
 * Async interface: one method takes a string dictionary, one a string and flag, both yielding
 * strings; the third returns no value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CoreLib
{
    public interface PaneInvoker
    {
        Task<string> RegisterCommand(Dictionary<string, string> reasonEnabled);
        Task<string> IncreaseConnection(string reasonEnabled, bool previousAddress);
        Task QuoteForm(string reasonEnabled);
    }
}
