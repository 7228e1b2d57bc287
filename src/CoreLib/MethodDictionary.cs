/*
 * Single-method interface that asynchronously turns a Stream and a MainModel into a string.
 */
using System.IO;
using System.Threading.Tasks;

namespace CoreLib
{
    public interface MethodDictionary
    {
        Task<string> RegisterCommand(Stream reasonEnabled, MainModel previousAddress);
    }
}
