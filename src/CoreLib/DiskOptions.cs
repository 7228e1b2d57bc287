namespace CoreLib
{
    /// <summary>
    /// Members take the implicit values 0 through 6 in declared order; inserting a member shifts
    /// every later value.
    /// </summary>
    public enum DiskOptions
    {
        reasonEnabled,
        Magneto,
        Alert,
        Client,
        Collector,
        Ai,
        DatabaseEmulator
    }
}
