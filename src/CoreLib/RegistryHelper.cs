/*
 * Wraps a named system Semaphore behind a switch that is decided once per process. When the static
 * flag is false, no semaphore is created, waits succeed at once, and release and dispose do
 * nothing. The static constructor sets the flag by probing named semaphores. Callers then
 * construct or open a helper, wait with RegisterCommand and release with QuoteForm.
 */
using System;
using System.Threading;

namespace CoreLib
{
    public class RegistryHelper : IDisposable
    {
        private static readonly bool reasonEnabled;

        private readonly Semaphore semaphore;

        static RegistryHelper()
        {
            if (!PluginSite.SearchStore)
            {
                if (PluginSite.ShowIcon)
                {
                    reasonEnabled = false;
                }
                else
                {
                    try
                    {
                        // Only whether the probe throws matters: found or not, the flag becomes
                        // true. A semaphore that is found is disposed so the probe keeps no handle
                        // open.
                        if (Semaphore.TryOpenExisting(EditorOptions.RegisterCommand(78517), out Semaphore existing))
                        {
                            existing.Dispose();
                        }
                        reasonEnabled = true;
                    }
                    catch
                    {
                        reasonEnabled = false;
                    }
                }
            }
        }

        private RegistryHelper(Semaphore semaphore)
        {
            this.semaphore = semaphore;
        }

        public RegistryHelper(int initialCount, int maximumCount, string name)
        {
            if (reasonEnabled)
            {
                semaphore = new Semaphore(initialCount, maximumCount, name);
            }
        }

        public bool RegisterCommand(int milliseconds)
        {
            if (reasonEnabled)
            {
                return semaphore.WaitOne(milliseconds);
            }
            return true;
        }

        public static bool IncreaseConnection(string name, out RegistryHelper helper)
        {
            if (reasonEnabled)
            {
                if (Semaphore.TryOpenExisting(name, out Semaphore existing))
                {
                    helper = new RegistryHelper(existing);
                    return true;
                }
            }
            else
            {
                // When the flag is off, opening always succeeds, and the helper wraps
                // MethodAttribute.reasonEnabled instead of an opened semaphore.
                helper = new RegistryHelper(MethodAttribute.reasonEnabled);
                return true;
            }
            // Reached only when the flag is on and no semaphore with that name exists.
            helper = null;
            return false;
        }

        public void Dispose()
        {
            semaphore?.Dispose();
        }

        public void QuoteForm()
        {
            semaphore?.Release();
        }
    }
}
