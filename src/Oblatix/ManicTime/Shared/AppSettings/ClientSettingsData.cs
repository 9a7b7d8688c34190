using System.Text.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings handed to tracker clients; Global holds them as one JSON text.
/// </summary>
public record ClientSettingsData(string? Global)
{
    public ClientSettingsDto? DeserializeGlobal()
    {
        return string.IsNullOrEmpty(Global) ? null : JsonSerializer.Deserialize<ClientSettingsDto>(Global);
    }
}
