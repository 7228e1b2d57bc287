using System.Threading.Tasks;

namespace CoreLib
{
    public interface TextFileLoader
    {
        /// <summary>
        /// Loads a ComponentInfo asynchronously for a ConfigSite.
        /// </summary>
        Task<ComponentInfo> RegisterCommand(ConfigSite reasonEnabled);
    }
}
