using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Log for code that has no logger of its own; the start sets Logger.
/// </summary>
public static class ApplicationLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteError(Exception exception) => Logger.LogError(exception, "{message}", exception.Message);

    public static void WriteInfo(string message) => Logger.LogInformation("{message}", message);
}
