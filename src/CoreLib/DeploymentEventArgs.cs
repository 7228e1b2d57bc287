using Seldevel.Controller;

namespace CoreLib
{
    public delegate void DeploymentEventArgs(IConfigurationChangedArgs args);
}
