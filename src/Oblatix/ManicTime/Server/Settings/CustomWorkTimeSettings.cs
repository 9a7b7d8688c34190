using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Work time that applies to the listed users instead of the default; its other values are kept
/// as they were stored.
/// </summary>
public record CustomWorkTimeSettings(int[]? UserIds)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}
