namespace Seldevel.Licensing
{
    using System;
    using Remoting;
    using Seldevel.ExceptionManagement;

    /// <summary>
    /// A licence as seen by its users: read-only through this contract. The edition checks
    /// follow EffectiveMode; maintenance is active while MaintenanceGoodThrough lies ahead or
    /// the licence is a subscription.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface ILicense
    {
        [Member(1)]
        string ID { get; }

        [Member(2)]
        LicenseStatusMode EffectiveMode { get; }

        [Member(3)]
        LicenseStatusMode EntitledMode { get; }

        [Member(4)]
        EntitlementSource Source { get; }

        [Member(5)]
        string LicenseKeyCode { get; }

        [Member(6)]
        bool IsSubscription { get; }

        [Member(7)]
        DateTime MaintenanceGoodThrough { get; }

        [Member(8)]
        ExceptionBundle ExceptionBundle { get; }

        bool IsFreeMode();
        bool IsStdMode();
        bool IsProMode();
        bool IsMaintenanceActive();
    }
}
