namespace Seldevel.Persistence
{
    using System;
    using Remoting;

    /// <summary>
    /// A group of sessions that run together. DbID is the row in the master store, Guid names
    /// the group across stores.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISquad
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        Guid Guid { get; set; }

        [Member(3)]
        string Description { get; set; }
    }
}
