using Seldevel.Controller;

namespace CoreLib
{
    /// <summary>
    /// Handler for session refused events.
    /// </summary>
    public delegate void SymbolStream(ISessionRefusedArgs args);
}
