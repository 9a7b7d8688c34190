namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// Folders under the data folder; the start sets DataDirectory.
/// </summary>
public static class DataDirectoryProvider
{
    public static string DataDirectory { get; set; } = Path.GetFullPath("data");

    public static string ReportPresetsDirectory => Path.Combine(DataDirectory, "ReportPresets");

    public static string ScheduledReportsDirectory => Path.Combine(DataDirectory, "ScheduledReports");

    public static string ReportTemplateExtensionsDirectory => Path.Combine(DataDirectory, "ReportTemplateExtensions");
}
