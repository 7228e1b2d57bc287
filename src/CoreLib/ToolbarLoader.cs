using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// Settings type for the packet generator interface; declares no members.
    /// </summary>
    public class ToolbarLoader : Seldevel.Settings.SettingsBase, IPacketGeneratorSettings
    {
        public ToolbarLoader()
        {
        }
    }
}
