namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// One activity's time in a report. Its members come with the code that uses them.
/// </summary>
public record ActivityTime;
