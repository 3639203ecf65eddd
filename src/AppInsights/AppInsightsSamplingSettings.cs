/*
 * Options for telemetry sampling: the rate, the types the sampler skips, and the categories or
 * severity kept at full rate.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }
        public string[] ExcludedTypes { get; set; }
        public string[] ExcludedCategories { get; set; }
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
