using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots are kept in one folder per user id under the screenshots folder that the settings
/// name, by default screenshots in the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshotForGlobalScope();
        var userDirectory = Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "screenshots"), userId);
        if (Directory.Exists(userDirectory))
            Directory.Delete(userDirectory, recursive: true);
        return Task.CompletedTask;
    }
}
