namespace Seldevel.Controller
{
    using Remoting;

    #region Enums

    /// <summary>
    /// The storage type is byte. Keep every value within 0 to 255.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public enum CollectorMode : byte
    {
        Local,
        Magneto,
        Sentinel
    }

    [Contract(SemanticVersion = "0.0.1")]
    public enum CollectorStatus
    {
        /// <summary>
        /// Uninitialized is the default value. A zeroed instance therefore reads as Uninitialized,
        /// never Closed.
        /// </summary>
        Uninitialized,
        Closed,
        Running,
        Paused,
        /// <summary>
        /// AdminPaused is set by AdminAppropriation, as opposed to Paused, which is set by a user
        /// Pause.
        /// </summary>
        AdminPaused,
        /// <summary>
        /// A close has been asked for and has not finished yet.
        /// </summary>
        Closing
    }

    [Contract(SemanticVersion = "0.0.1")]
    public enum CollectorAction
    {
        Initialized,
        Started,
        Paused,
        Closed
    }

    #endregion
}
