namespace CoreLib
{
    internal sealed class DialogScope
    {
        internal static bool RegisterCommand(MagHubShared.MagHubConfigUrl reasonEnabled, MagHubShared.MagHubConfigUrl previousAddress)
        {
            return reasonEnabled == previousAddress;
        }
    }
}
