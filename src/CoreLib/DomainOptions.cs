namespace CoreLib
{
    /// <summary>
    /// Empty is 0 and is the default value.
    /// </summary>
    public enum DomainOptions
    {
        Empty,
        Unassigned
    }
}
