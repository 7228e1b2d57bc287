namespace Seldevel.Persistence
{
    /// <summary>
    /// State of a stored session: Active or Pause when a collector has it open, otherwise
    /// Preserved (ad hoc) or Stored.
    /// </summary>
    public enum SessionState
    {
        Unknown,
        Active,
        Pause,
        Preserved,
        Stored
    }
}
