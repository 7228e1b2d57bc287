namespace Seldevel.Model
{
    using Remoting;
    using CoreLib;

    /// <summary>
    /// The stat values of one host. StatValues is the packed value array that crosses the wire;
    /// StatDefs is not sent, the receiver sets it to its own column registry.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IRouteHostStat
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        byte[] StatValues { get; set; }

        StatDefList StatDefs { get; set; }

        object this[IHostStatDef columnType] { get; }

        T GetValue<T>(FileQueue<T> columnType, T defaultValue = default(T));
        T GetValue<T>(IHostStatDef columnType, T defaultValue = default(T));
        void SetValue<T>(FileQueue<T> columnType, T value);
    }
}
