/*
 * Contract pairing an alert ID with a host ID, both plain ints, with no other fields.
 */
namespace Seldevel.Alerts
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISessionAlertConfig
    {
        [Member(1)]
        int AlertID { get; set; }

        [Member(2)]
        int HostID { get; set; }
    }
    #endregion
}
