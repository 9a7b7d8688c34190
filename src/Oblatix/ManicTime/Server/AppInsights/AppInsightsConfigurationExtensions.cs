/*
 * Sets up server-side Application Insights sampling from the bound AppInsightsSamplingSettings.
 * When Percentage is between 0 and 100, it puts the extended processor (only if exclusions are
 * set) ahead of the standard sampling processor in the default sink's chain, builds the chain and
 * logs the settings. Services are read from ApplicationServices, so the container must already be
 * built.
 */
namespace Oblatix.ManicTime.Server.AppInsights;

using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        // This configures sampling on the server.
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null Percentage makes both lifted comparisons false, as does a value like 150, so the
        // chain is then left untouched.
        if (settings.Percentage >= 0 && settings.Percentage <= 100)
        {
            var chainBuilder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
            {
                // Added before UseSampling, so it sees each item before the sampling processor
                // does.
                chainBuilder.Use(processor => new ExtendedSamplingTelemetryProcessor(processor, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }
            // For example, ["Request","Exception"] becomes "Request,Exception".
            string? excludedTypesString = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
            chainBuilder.UseSampling(settings.Percentage.Value, excludedTypesString);
            // Build must follow every Use call, because it installs the chain configured so far.
            chainBuilder.Build();
            app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!).LogInformation($"Sampling enabled: {settings.ToJson()}");
        }

        return app;
    }
}

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    public string[]? ExcludedTypes { get; set; }
    public string[]? ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
