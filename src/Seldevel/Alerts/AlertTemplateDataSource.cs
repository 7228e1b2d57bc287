/*
 * Holds the values an alert template can use: host, collector, alert name, action, failure count,
 * history and agent name. DestinationHost and ConfigName are derived from the collector, and Now
 * and UtcNow read the clock on every access.
 */
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;
using System;

namespace Seldevel.Alerts
{
    public class AlertTemplateDataSource
    {
        public IHost Host { get; set; }
        [ClientDictionaryAttribute]
        public ICollector Collector { get; set; }
        public string AlertName { get; set; }
        [ClientDictionaryAttribute]
        public AlertAction AlertAction { get; set; }
        public int ConditionFailedCount { get; set; }
        public IHost DestinationHost
        {
            get
            {
                return Collector?.TargetHost;
            }
        }

        public string ConfigName
        {
            get
            {
                // Without a collector, or when the collector returns no name, this gives an empty
                // string rather than null.
                return Collector?.GetConfigurationName() ?? "";
            }
        }

        public DateTime Now => DateTime.Now;
        public DateTime UtcNow => DateTime.UtcNow;
        public string HistoryData { get; set; }
        public string AgentName { get; set; }
    }
}
