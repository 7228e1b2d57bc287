using Seldevel.Controller;

namespace CoreLib
{
    public delegate void ConfigDesigner(IAgentEnablementChangedArgs args);
}
