namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A point in time kept to whole seconds. Its members come with the code that uses them.
/// </summary>
public readonly record struct DateTimeSeconds;
