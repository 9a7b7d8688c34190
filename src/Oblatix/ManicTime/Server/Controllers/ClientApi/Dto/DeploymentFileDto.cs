using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.ClientApi.Dto;

/// <summary>
/// Settings handed to tracker clients when they are set up; the values of deployment.json that
/// no property names are handed on as they are.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public bool ProvideClientViolation { get; set; }
    public string? _override { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Other { get; set; }
}
