/*
 * Sentinel description holding a name, a numeric ID, a string UniqueID, an online flag and a
 * security key as numbered members. DisplayString is read-only and has no Member number.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interfaces
    [Contract(SemanticVersion = "0.0.1")]
    public interface IClientSentinelInfo
    {
        [Member(1)]
        string Name { get; set; }

        [Member(2)]
        long ID { get; set; }

        [Member(3)]
        string UniqueID { get; set; }

        [Member(4)]
        bool IsOnline { get; set; }

        [Member(5)]
        string SecurityKey { get; set; }

        /* Convenient string when specifically needed to show */
        string DisplayString { get; }
    }
    #endregion
}
