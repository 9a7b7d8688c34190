using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times a task as an activity, which telemetry records when something listens.
/// </summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Server.Profiler");

    public static IDisposable? Task(string name, object? data = null)
    {
        return Source.StartActivity(name)?.SetTag("data", data);
    }
}
