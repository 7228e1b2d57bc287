namespace CoreLib
{
    /// <summary>
    /// Implicit values are 0, 1 and 2.
    /// </summary>
    public enum DomainStream
    {
        reasonEnabled,
        previousAddress,
        dataMap
    }
}
