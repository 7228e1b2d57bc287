namespace CoreLib
{
    /// <summary>
    /// Five values numbered 0 to 4 in order; reordering them changes any stored numbers.
    /// </summary>
    public enum PackageTree
    {
        reasonEnabled,
        previousAddress,
        dataMap,
        categoryEnabled,
        lockCache
    }
}
