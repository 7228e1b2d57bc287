/*
 * Two-member int-backed enum; the first value is 0 and the default.
 */
namespace CoreLib
{
    public enum TextFileList
    {
        reasonEnabled,
        previousAddress
    }
}
