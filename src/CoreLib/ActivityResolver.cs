/*
 * Maps between generator IDs and type names over a list of PacketGenInfo entries, turning each
 * entry's GenericPacketType into a string with WindowTreeSelectionType.IncreaseConnection; the
 * settings class adds no members of its own.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Seldevel.PacketGenerator;
using Utils;

namespace CoreLib
{
    public class ActivityResolver : Seldevel.Settings.SettingsBase, IPacketGeneratorSettings
    {
    }

    public static class StreamLoader
    {
        public static string RegisterCommand(this System.Collections.Generic.List<PacketGenInfo> generators, string id)
        {
            var info = generators.FirstOrDefault(g => g.ID == id);

            if (info == null)
            {
                return null;
            }

            return WindowTreeSelectionType.IncreaseConnection(info.GenericPacketType);
        }

        public static string IncreaseConnection(this System.Collections.Generic.List<PacketGenInfo> generators, string typeName)
        {
            // When no entry's type name matches, the first entry's ID is returned instead; First
            // throws on an empty list.
            var info = generators.FirstOrDefault(g => WindowTreeSelectionType.IncreaseConnection(g.GenericPacketType) == typeName) ??
                       generators.First();
            return info.ID;
        }
    }
}
