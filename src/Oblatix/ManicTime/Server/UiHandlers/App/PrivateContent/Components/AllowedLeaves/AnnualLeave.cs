using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.AllowedLeaves;

/// <summary>
/// Annual leave granted to its users; its other values are kept as they were stored.
/// </summary>
public record AnnualLeave(int Id, AnnualLeaveUser[] Users)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

public record AnnualLeaveUser(int UserId);
