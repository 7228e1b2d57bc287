using Seldevel.Controller;

namespace CoreLib
{
    public delegate void ContextManager(ICollectorStatusEventArgs args);
}
