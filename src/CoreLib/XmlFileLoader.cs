/*
 * Three-member int-backed enum with values 0, 1 and 2 in declared order.
 */
namespace CoreLib
{
    public enum XmlFileLoader
    {
        reasonEnabled,
        previousAddress,
        dataMap
    }
}
