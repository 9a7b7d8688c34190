/*
 * Checks Application Insights sampling set up from the AppInsightsSampling configuration section,
 * and the ExtendedSamplingTelemetryProcessor on its own. Start builds a host with the given keys
 * and a capturing logger, then returns the "Sampling enabled:" log lines and the type names in the
 * default sink's processor chain. The processor tests feed telemetry items through it, with Next
 * recording what is handed on, and read the SamplingPercentage it leaves on each item. The last
 * test checks that IActiveDirectoryApi is registered only on Windows.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

public class TelemetryTests
{
    private const string Sampling = "AppInsightsSampling:";

    /// <summary>
    /// Serves as logger provider and logger at once, storing every formatted message; writes and
    /// the final read lock on the list because logging may run on other threads.
    /// </summary>
    private sealed class Logs : List<string>, ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string category) => this;
        public IDisposable? BeginScope<T>(T state) where T : notnull => null;
        public bool IsEnabled(LogLevel level) => true;
        /// <summary>
        /// format(state, e) produces the message text that is stored.
        /// </summary>
        public void Log<T>(LogLevel level, EventId id, T state, Exception? e, Func<T, Exception?, string> format) { lock (this) Add(format(state, e)); }
        public void Dispose() { }
    }

    private sealed class Next : List<ITelemetry>, ITelemetryProcessor
    {
        public void Process(ITelemetry item) => Add(item);
    }

    private static (string[] Lines, List<string> Chain) Start(params (string Key, string? Value)[] settings)
    {
        var log = new Logs();
        using var app = new ServerApp();
        // WithWebHostBuilder makes a derived factory with these extra settings; both factories are
        // disposed when Start returns.
        using var started = app.WithWebHostBuilder(b =>
        {
            // Entries with a null value are skipped so a case can leave the key out entirely.
            foreach (var (key, value) in settings.Where(s => s.Value != null))
                b.UseSetting(Sampling + key, value);
            b.ConfigureLogging(l => l.AddProvider(log));
        });
        // Reading Services builds the host, so the start-up log lines exist before the log is
        // read.
        var chain = started.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors.Select(p => p.GetType().Name).ToList();
        lock (log) return (log.Where(l => l.StartsWith("Sampling enabled:")).ToArray(), chain);
    }

    [Fact]
    public void Start_WithPercentage_AddsProcessorsAndLogsSettings()
    {
        var (lines, chain) = Start(("Percentage", "50"), ("ExcludedTypes:0", "Request"), ("ExcludedCategories:0", "Oblatix"), ("ExcludedMinSeverityLevel", "Warning"));
        // The logged settings are JSON, with the severity Warning written as its enum number 2.
        Assert.Equal(["Sampling enabled: {\"Percentage\":50,\"ExcludedTypes\":[\"Request\"],\"ExcludedCategories\":[\"Oblatix\"],\"ExcludedMinSeverityLevel\":2}"], lines);
        // The extended processor must sit directly before the standard sampling processor.
        Assert.Equal(chain.IndexOf("ExtendedSamplingTelemetryProcessor") + 1, chain.IndexOf("SamplingTelemetryProcessor"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("-1")]
    [InlineData("101")]
    public void Start_WithoutPercentageInRange_ChangesNothing(string? percentage)
    {
        // A missing percentage, -1 or 101 all leave sampling off.
        var (lines, chain) = Start(("Percentage", percentage));
        Assert.Empty(lines);
        // No log line is written and no sampling processor is added to the chain.
        Assert.DoesNotContain("SamplingTelemetryProcessor", chain);
    }

    [Fact]
    public void Processor_KeepsSevereTracesAndExcludedCategories_HandsAllOn()
    {
        var next = new Next();
        // The category "Oblatix.Server" starts with the excluded "Oblatix".
        var excluded = new EventTelemetry("e") { Properties = { ["CategoryName"] = "Oblatix.Server" } };
        ITelemetry[] items = [new TraceTelemetry("w", SeverityLevel.Warning), new TraceTelemetry("i", SeverityLevel.Information), excluded, new MetricTelemetry("m", 1)];
        foreach (var item in items)
            new ExtendedSamplingTelemetryProcessor(next, ["Oblatix"], SeverityLevel.Warning).Process(item);
        // Every item, kept or not, is handed on to the next processor in its original order.
        Assert.Equal(items, next);
        // The Warning trace and the excluded-category event are pinned to 100 percent; the
        // Information trace is left null for normal sampling.
        Assert.Equal([100, null, 100], items.Take(3).Select(i => ((ISupportSampling)i).SamplingPercentage));
    }

    [Theory]
    [InlineData(false, SeverityLevel.Verbose, null, null)]
    [InlineData(true, SeverityLevel.Critical, null, null)]
    [InlineData(false, SeverityLevel.Verbose, "oBLATIX.Server", 100.0)]
    [InlineData(true, SeverityLevel.Verbose, "My.Oblatix", null)]
    public void Processor_SeverityOnlyForTraces_CategoryPrefixIgnoresCase(bool exception, SeverityLevel level, string? category, double? expected)
    {
        // Exceptions and traces are built with the same severity so the cases differ only in item
        // type and category.
        ISupportProperties item = exception ? new ExceptionTelemetry { SeverityLevel = level } : new TraceTelemetry("t", level);
        if (category != null)
            item.Properties["CategoryName"] = category;
        new ExtendedSamplingTelemetryProcessor(new Next(), ["Microsoft", "Oblatix"], SeverityLevel.Warning).Process((ITelemetry)item);
        // A Critical exception stays null, so the severity rule applies only to traces;
        // "oBLATIX.Server" matches with case ignored, while "My.Oblatix" is not a prefix match.
        Assert.Equal(expected, ((ISupportSampling)item).SamplingPercentage);
    }

    [Fact]
    public void ActiveDirectoryApi_IsRegisteredOnlyOnWindows()
    {
        using var app = new ServerApp();
        // The API is present exactly when the process runs on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), app.Services.GetService<IActiveDirectoryApi>() != null);
    }
}
