namespace Seldevel.Licensing
{
    using System;
    using Remoting;

    /// <summary>
    /// Edition. The codes are those of LicenseTypeShim, also found in licence bundles, which
    /// are cast to this type; Unknown means no edition.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    [Flags]
    public enum LicenseStatusMode
    {
        Unknown = 0,
        Standard = 1,
        Professional = 3,
        Free = 100
    }
}
