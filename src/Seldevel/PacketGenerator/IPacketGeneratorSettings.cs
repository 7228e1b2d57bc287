namespace Seldevel.PacketGenerator
{
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Settings of one packet generator type; stored in the collector settings as the JSON that
    /// SerializeAsJObject gives.
    /// </summary>
    public interface IPacketGeneratorSettings
    {
        JObject SerializeAsJObject();
    }
}
