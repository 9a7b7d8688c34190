namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Where screenshots are kept and for how long; a null Dir means the screenshots folder in the
/// data folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? ThumbnailsDir, int? KeepDays, bool DeleteOld);
