/*
 * Shapes of client settings in JSON: the licence text, and a server URL and password whose other
 * JSON properties Newtonsoft keeps in Other and writes back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Password { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Other { get; set; }

    public enum ClientValidStatus
    {
        Valid,
        Invalid,
        Locked
    }
}
