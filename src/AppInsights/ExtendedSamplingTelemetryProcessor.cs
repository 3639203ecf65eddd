/*
 * Forwards every telemetry item to the next processor and never drops any itself. Before
 * forwarding, it sets the sampling percentage to 100 on items that support sampling and match
 * either rule. The first rule is a trace whose severity is at or above the configured minimum. The
 * second is a CategoryName property that starts with one of the configured category prefixes.
 * Either rule is inactive when its setting is null, and the category rule is also inactive when
 * its array is empty.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            // A missing next processor fails at construction, so Process can forward without a
            // null check.
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling supportSampling)
            {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    // Only the percentage is changed. The item still continues down the chain
                    // below like any other.
                    supportSampling.SamplingPercentage = 100;
                }
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry traceTelemetry)
            {
                var telemetrySeverityLevel = traceTelemetry.SeverityLevel;
                var settingsSeverityLevel = _excludedMinSeverityLevel;
                // This is a lifted comparison on the enum, so a trace with no severity yields
                // false. With a minimum of Warning, an Error trace matches and an Information
                // trace does not.
                return telemetrySeverityLevel >= settingsSeverityLevel;
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if (_excludedCategories?.Any() == true && telemetry is ISupportProperties supportProperties)
            {
                // Matching is by case-insensitive prefix. For example, "microsoft" matches
                // "Microsoft.AspNetCore.Hosting". A missing or blank CategoryName never matches.
                if (supportProperties.Properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName) && _excludedCategories.Any(c => categoryName.StartsWith(c, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
