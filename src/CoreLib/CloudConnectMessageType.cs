/*
 * Declares a five-member int-backed enum whose values run 0 through 4 in declared order.
 */
namespace CoreLib
{
    public enum CloudConnectMessageType
    {
        reasonEnabled,
        previousAddress,
        dataMap,
        categoryEnabled,
        lockCache
    }
}
