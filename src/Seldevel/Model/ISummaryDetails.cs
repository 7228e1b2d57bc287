namespace Seldevel.Model
{
    using Remoting;

    /// <summary>
    /// Listing entry of a stored summary. No caller reads a member of it yet.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ISummaryDetails
    {
        [Member(1)]
        string UniqueID { get; set; }

        [Member(2)]
        string Name { get; set; }
    }
}
