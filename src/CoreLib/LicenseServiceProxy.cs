using Remoting;
using Seldevel.Licensing;

namespace CoreLib
{
    /// <summary>
    /// Client proxy for the licence service (EditorProvider). Every call forwards by member name to
    /// the remote side; the current licence comes back as the client's snapshot.
    /// </summary>
    public class LicenseServiceProxy : Remotable, ILicenseService
    {
        public LicenseServiceProxy(string serviceName, IClientTransport transport) : base(serviceName, transport)
        {
        }

        public ILicense GetCurrent()
        {
            return DoRemoteFunction<ILicense>(GetMemberName(nameof(GetCurrent)));
        }

        public void ApplyLicense(string licenseID, LicenseStatusMode mode)
        {
            DoRemoteFunction(GetMemberName(nameof(ApplyLicense)), licenseID, mode);
        }

        public void ContinueOveruse(string licenseID)
        {
            DoRemoteFunction(GetMemberName(nameof(ContinueOveruse)), licenseID);
        }

        public void RefreshFromServer(string licenseID)
        {
            DoRemoteFunction(GetMemberName(nameof(RefreshFromServer)), licenseID);
        }

        public string[] GetDebugInfo(bool incBundleValues = true, bool includeKey = true)
        {
            return DoRemoteFunction<string[]>(GetMemberName(nameof(GetDebugInfo)), incBundleValues, includeKey);
        }
    }
}
