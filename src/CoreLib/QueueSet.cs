/*
 * Generic loader extending TextFileLoader with an async method returning the ComponentInfo subtype
 * for a MainModel.
 */
using System.Threading.Tasks;

namespace CoreLib
{
    public interface QueueSet<reasonEnabled> : TextFileLoader where reasonEnabled : ComponentInfo
    {
        Task<reasonEnabled> IncreaseConnection(MainModel site);
    }
}
