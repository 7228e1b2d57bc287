namespace Seldevel.Settings
{
    using Remoting;

    /// <summary>
    /// A settings tree sent to the client as JSON text: Settings is the serialized MetaSettings,
    /// Traits its layout, Template the page template of a packet type.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IMetaStuff
    {
        [Member(1)]
        string Traits { get; set; }

        [Member(2)]
        string Settings { get; set; }

        [Member(3)]
        string Template { get; set; }
    }
}
