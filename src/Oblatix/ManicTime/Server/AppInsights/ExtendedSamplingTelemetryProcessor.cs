/*
 * A telemetry processor that marks chosen items with a SamplingPercentage of 100 and then passes
 * every item on to the next processor. An item is chosen when it is a trace at or above the
 * minimum severity, or when its CategoryName property starts with a configured prefix. Items that
 * don't support sampling pass through unchanged.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling telemetrySupportingSampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                telemetrySupportingSampling.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // With a minimum of Warning, Warning, Error and Critical traces match and
                // Information does not; a trace with no SeverityLevel compares false.
                return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel.Value;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty list turns off the category check.
        if (_excludedCategories?.Any() is true)
        {
            if (telemetry is ISupportProperties telemetrySupportingProperties && telemetrySupportingProperties.Properties.TryGetValue("CategoryName", out string? categoryName) && string.IsNullOrWhiteSpace(categoryName) is false)
            {
                // Prefix match ignoring case, so "Oblatix" also keeps "oblatix.ManicTime.Server";
                // items without a non-blank CategoryName are never kept by category.
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
