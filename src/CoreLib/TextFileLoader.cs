using System.Threading.Tasks;

namespace CoreLib
{
    public interface TextFileLoader
    {
        /// <summary>
        /// Loads a ComponentInfo asynchronously for a MainModel.
        /// </summary>
        Task<ComponentInfo> RegisterCommand(MainModel reasonEnabled);
    }
}
