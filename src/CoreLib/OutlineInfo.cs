/*
 * Callback that maps a script source URL string to a string result.
 */
namespace CoreLib
{
    public delegate string OutlineInfo(string scriptSrcUrl);
}
