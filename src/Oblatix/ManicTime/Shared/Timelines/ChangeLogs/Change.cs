namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change that created or touched an entity, by the entity's id.
/// </summary>
public record Change(string EntityId);
