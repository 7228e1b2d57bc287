namespace Seldevel.Model
{
    /// <summary>
    /// Listing entry of a summary: its unique ID and name (PingServer.GetAllSummaryDetails).
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.DataContract)]
    public class SummaryDetails : ISummaryDetails
    {
        public string UniqueID { get; set; }
        public string Name { get; set; }
    }
}
