using Seldevel.Licensing;

namespace CoreLib
{
    internal sealed class WindowTree
    {
        internal static bool RegisterCommand(LicenseStatusMode reasonEnabled)
        {
            return LicenseExtensions.IsFree(reasonEnabled);
        }
    }
}
