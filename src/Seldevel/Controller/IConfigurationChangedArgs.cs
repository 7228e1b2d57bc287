/*
 * Gives a collector ID with a configuration's ID and name together, matching ICollector's
 * GetConfigurationID and GetConfigurationName.
 */
namespace Seldevel.Controller
{
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IConfigurationChangedArgs
    {
        [Member(1)]
        string CollectorID { get; set; }

        [Member(2)]
        string ConfigurationID { get; set; }

        [Member(3)]
        string ConfigurationName { get; set; }
    }
}
