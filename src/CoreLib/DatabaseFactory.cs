namespace CoreLib
{
    /// <summary>
    /// Success is 0 and therefore the default of an uninitialized field.
    /// </summary>
    public enum DatabaseFactory
    {
        reasonEnabled,
        previousAddress,
        dataMap
    }
}
