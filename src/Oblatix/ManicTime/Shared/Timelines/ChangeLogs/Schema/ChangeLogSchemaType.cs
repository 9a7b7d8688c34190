namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// Name is the schema name that timelines carry.
/// </summary>
public record ChangeLogSchemaType(string Name);
