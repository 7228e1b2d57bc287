/*
 * Contract naming the machine, the agent and a config link ID, all as strings with getters and
 * setters.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface ICloudConnectAgentConfig
    {
        [Member(1)]
        string MachineID { get; set; }

        [Member(2)]
        string AgentName { get; set; }

        [Member(3)]
        string ConfigLinkID { get; set; }
    }
}
