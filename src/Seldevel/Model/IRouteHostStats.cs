namespace Seldevel.Model
{
    using Remoting;
    using CoreLib;

    /// <summary>
    /// Stats of the hosts of a route, in route order.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IRouteHostStats
    {
        [Member(1)]
        int[] RouteHosts { get; set; }

        [Member(2)]
        IRouteHostStat[] Stats { get; set; }

        /// <summary>
        /// Gives every stat the same column registry; does nothing when Stats is null.
        /// </summary>
        void SetStatDefs(StatDefList statDefs);
    }
}
