namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Which timelines count as active time.
/// </summary>
public enum ActiveTimeSource
{
    ComputerUsage,
    Tag,
    ComputerUsageAndTags
}
