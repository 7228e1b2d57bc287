/*
 * Declares two classes with public int fields set to fixed numbers, named after subscription
 * states and license types.
 */
namespace Seldevel.Licensing
{
    public
    class
    SubscriptionStatusShim
    {
        public SubscriptionStatusShim() {}
        public int Terminated = 0;
        public int Active = 1;
        /// <summary>
        /// The declaration order differs from the numbers: Failed is 3 and Cancelled is 2.
        /// </summary>
        public int Failed = 3;
        public int Cancelled = 2;
        public int ExpiredNoServer = 4;
    }
}

namespace Seldevel.Licensing
{
    public
    class
    LicenseTypeShim
    {
        public LicenseTypeShim() {}
        public int Free = 100;
        public int Standard = 1;
        public int Professional = 3;
    }
}
