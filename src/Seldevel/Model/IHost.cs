namespace Seldevel.Model
{
    using System.Net;
    using Remoting;

    /// <summary>
    /// One host of a trace (a hop or the target). PreferredName, FullDisplayName and IsEmpty are
    /// computed on each side from the numbered members.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IHost
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        string HostName { get; set; }

        [Member(3)]
        string AliasName { get; set; }

        [Member(4)]
        IPAddress IPAddress { get; set; }

        string PreferredName { get; }

        string FullDisplayName { get; }

        bool IsEmpty();
    }
}
