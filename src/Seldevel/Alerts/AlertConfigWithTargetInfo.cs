/*
 * Pairs an alert config with a target count and its host mask bindings; Masks starts empty and can
 * be filled but not replaced.
 */
using System.Collections.Generic;

namespace Seldevel.Alerts
{
    public class AlertConfigWithTargetInfo
    {
        public AlertConfigWithTargetInfo()
        {
        }

        public AlertConfig Config { get; set; }
        public int Targets { get; set; }
        public IList<HostMaskAlertBinding> Masks { get; } = new List<HostMaskAlertBinding>();
    }
}
