using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.ClientApi.Dto.Configuration;

/// <summary>
/// Reads deployment.json from the data folder; without it the content is empty.
/// </summary>
public static class DeploymentFile
{
    public static DeploymentFileDto Read(string dataDir)
    {
        var path = Path.Combine(dataDir, "deployment.json");
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<DeploymentFileDto>(File.ReadAllText(path)) ?? new DeploymentFileDto()
            : new DeploymentFileDto();
    }
}
