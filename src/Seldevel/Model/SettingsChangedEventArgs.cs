namespace Seldevel.Model
{
    /// <summary>
    /// Tells listeners that the server settings were reloaded; it carries no data.
    /// </summary>
    [Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
    public class SettingsChangedEventArgs : ISettingsChangedEventArgs
    {
    }
}
