namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    /// <summary>
    /// Null unless both times are set and the start is not after the end.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime)
    {
        if (startTime == null || endTime == null || startTime > endTime)
        {
            return null;
        }

        return new ActivityTimeInterval(startTime.Value, endTime.Value);
    }

    public KeyValuePair<string, object?> CreateFieldValue()
    {
        return new KeyValuePair<string, object?>("timeInterval", this);
    }
}
