using Oblatix.ManicTime.Server.Controllers.ClientApi.Dto;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings as they were stored when the snapshot was taken.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    string DataDir();
    string? AuthenticationType();
    bool MultitenancyEnabled();
    T? Get<T>(string key);
    ScreenshotsSettings GetScreenshotsSettings();
    DeploymentFileDto GetDeploymentContent();
    ClientSettingsData GetClientSettings();
    List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime();
    IEnumerable<string> GetAllRootKeys();
}

/// <summary>
/// Changes a copy of one scope's settings; nothing is stored until CommitAsync.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void SetClientSettings(ClientSettingsData clientSettings);
    void SetScreenshotsSettings(ScreenshotsSettings screenshotsSettings);
    void SetScreenshotsEnabled(bool enabled);
    void SetWorkTimeCustomWorkTime(List<CustomWorkTimeSettings> customWorkTimeSettings);
    void Delete(string rootKey);
    void CollectUserEmailReportGarbage(int userId, Microsoft.Extensions.Logging.ILogger logger, TimeProvider timeProvider);
    Task CommitAsync(CancellationToken cancellationToken);
}
