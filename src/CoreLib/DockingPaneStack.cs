using System.Runtime.CompilerServices;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Settings type that is both a settings object and packet generator settings; declares no
    /// members.
    /// </summary>
    public class DockingPaneStack : SettingsBase, IPacketGeneratorSettings
    {
        public DockingPaneStack()
        {
        }
    }
}
