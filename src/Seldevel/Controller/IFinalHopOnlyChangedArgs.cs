namespace Seldevel.Controller
{
    using Remoting;

    // Contracts are here for breakdown options
    [Contract(SemanticVersion = "0.0.1")]
    public interface IFinalHopOnlyChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        /// <summary>
        /// True means only the final hop is traced rather than the full route.
        /// </summary>
        [Member(2)]
        bool FinalHopOnly { get; set; }
    }
}
