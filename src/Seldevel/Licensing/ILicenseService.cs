namespace Seldevel.Licensing
{
    /// <summary>
    /// The licence service. Licences are named by their ID; ApplyLicense with Unknown applies
    /// the last stored edition.
    /// </summary>
    public interface ILicenseService
    {
        ILicense GetCurrent();
        void ApplyLicense(string licenseID, LicenseStatusMode mode);
        void ContinueOveruse(string licenseID);
        void RefreshFromServer(string licenseID);
        string[] GetDebugInfo(bool incBundleValues = true, bool includeKey = true);
    }
}
