namespace CoreLib
{
    internal sealed class ConfigSet
    {
        internal static void RegisterCommand(ref System.Nullable<MagHubClient.MagHubClientConnectionState> reasonEnabled)
        {
            reasonEnabled = default(System.Nullable<MagHubClient.MagHubClientConnectionState>);
        }
    }
}
