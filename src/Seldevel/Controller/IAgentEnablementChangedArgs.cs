/*
 * Event payload carrying a single flag: whether the agent is now enabled.
 */
namespace Seldevel.Controller
{
    using Remoting;

    #region Interface
    [Contract(SemanticVersion = "0.0.1")]
    public interface IAgentEnablementChangedArgs
    {
        [Member(1)]
        bool Enabled { get; set; }
    }
    #endregion
}
