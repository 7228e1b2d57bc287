using Seldevel.Controller;

namespace CoreLib
{
    public delegate void BuilderFactory(ISessionPersistenceModeChangedEventArgs args);
}
