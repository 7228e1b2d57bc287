/*
 * Answers license-edition questions and builds display text for a license. The mode checks compare
 * a mode, a mode provider's result or an ILicense's EffectiveMode against LicenseStatusMode
 * values. The cloud-connect and maintenance checks combine those results with the maintenance date
 * and the subscription flag. Edition names come from one private switch, fed by either the
 * effective or the entitled mode.
 */
using System;
using Seldevel.Licensing;



namespace CoreLib
{
    public static class LicenseExtensions
    {
        /// <summary>
        /// The provider is invoked on every call, so the answer reflects the mode at that moment; a
        /// null provider throws NullReferenceException.
        /// </summary>
        public static bool IsFree(this Func<LicenseStatusMode> modeProvider)
            => modeProvider.Invoke() == LicenseStatusMode.Free;

        public static bool IsFree(this LicenseStatusMode mode)
            => mode == LicenseStatusMode.Free;

        /// <summary>
        /// Unlike the two overloads above, this and the following ILicense checks are plain static
        /// methods, not extension methods, so they are called as LicenseExtensions.IsFree(license).
        /// </summary>
        public static bool IsFree(ILicense license)
            => license.EffectiveMode == LicenseStatusMode.Free;

        public static bool IsPro(ILicense license)
            => license.EffectiveMode == LicenseStatusMode.Professional;

        public static bool IsStandard(ILicense license)
            => license.EffectiveMode == LicenseStatusMode.Standard;

        /// <summary>
        /// Needs a Professional or Standard mode, checked through the license's own IsProMode and
        /// IsStdMode, and active maintenance; any other mode returns false without asking about
        /// maintenance.
        /// </summary>
        public static bool IsCloudConnectEnabled(ILicense license)
            => (license.IsProMode() || license.IsStdMode()) && license.IsMaintenanceActive();

        /// <summary>
        /// The || runs left to right, so MethodService.RegisterCommand is always called with the
        /// good-through date and the current local time, and IsSubscription decides only when that
        /// call returns false.
        /// </summary>
        public static bool IsMaintenanceActive(ILicense license)
            => MethodService.RegisterCommand(license.MaintenanceGoodThrough, DateTime.Now) || license.IsSubscription;

        /// <summary>
        /// Only Standard has two names, picked by alternate; Free and Professional ignore the flag,
        /// and any unlisted mode falls through to the default string.
        /// </summary>
        private static string GetEditionName(LicenseStatusMode mode, bool alternate)
        {
            switch (mode)
            {
                case LicenseStatusMode.Free:
                    return EditorOptions.RegisterCommand(60574);
                case LicenseStatusMode.Professional:
                    return EditorOptions.RegisterCommand(60583);
                case LicenseStatusMode.Standard:
                    return (alternate)
                        ? EditorOptions.RegisterCommand(60607)
                        : EditorOptions.RegisterCommand(60590);
                default:
                    return EditorOptions.RegisterCommand(60614);
            }
        }

        public static string EffectiveEditionName(this ILicense license)
            => GetEditionName(license.EffectiveMode, false);

        public static string EffectiveEditionNameAlternate(this ILicense license)
            => GetEditionName(license.EffectiveMode, true);

        public static string EntitledEditionName(this ILicense license)
            => GetEditionName(license.EntitledMode, false);

        public static string EntitledEditionNameAlternate(this ILicense license)
            => GetEditionName(license.EntitledMode, true);

        /// <summary>
        /// A null or empty LicenseKeyCode returns the base text from QueueManager.previousAddress
        /// unchanged; otherwise GroupManager.RegisterCommand combines it with the 60629 string and
        /// the key code.
        /// </summary>
        public static string LicenseDescription(this ILicense license)
        {
            var description = QueueManager.previousAddress;
            if (!String.IsNullOrEmpty(license.LicenseKeyCode))
                description = GroupManager.RegisterCommand(description, EditorOptions.RegisterCommand(60629), license.LicenseKeyCode);
            return description;
        }
    }
}
