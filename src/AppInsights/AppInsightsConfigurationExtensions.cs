/*
 * Installs telemetry sampling in the Application Insights processor chain, but only when the
 * configured sampling percentage is between 0 and 100 inclusive. A null percentage fails both
 * lifted comparisons, so the chain is left untouched. When sampling is on, the extended processor
 * is added first if categories or a minimum severity are configured. The standard sampler follows,
 * then the chain is built and the settings are logged.
 */
using System.Linq;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
            if (settings.Percentage >= 0 && settings.Percentage <= 100)
            {
                var telemetryProcessorChainBuilder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;
                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
                {
                    // Registered before UseSampling, so each item passes through this processor
                    // before it reaches the sampler.
                    telemetryProcessorChainBuilder.Use(a => new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }
                // For example, ["Event","Exception"] becomes "Event,Exception". A null array
                // passes null to the sampler, which leaves no type excluded.
                string excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
                telemetryProcessorChainBuilder.UseSampling(settings.Percentage.Value, excludedTypes, null);
                // Build has to follow every Use call, because processors added after it are not
                // part of the built chain.
                telemetryProcessorChainBuilder.Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
                logger.LogInformation("Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
