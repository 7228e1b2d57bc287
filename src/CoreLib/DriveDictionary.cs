/*
 * Settings type for a packet generator that adds no members of its own.
 */
using System.Net.Sockets;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class DriveDictionary : Seldevel.Settings.SettingsBase, IPacketGeneratorSettings
    {
    }
}
