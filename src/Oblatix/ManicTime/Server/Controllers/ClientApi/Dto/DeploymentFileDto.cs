using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.ClientApi.Dto;

/// <summary>
/// Settings handed to tracker clients when they are set up.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public bool ProvideClientViolation { get; set; }
    public string? _override { get; set; }
}
