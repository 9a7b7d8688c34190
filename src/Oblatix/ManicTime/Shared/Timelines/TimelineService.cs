using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline with the tags it holds.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, string[] Tags);

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines, kept in timelines.json in the data folder.
/// </summary>
public class TimelineService(GlobalAppSettings globalAppSettings, ILogger<TimelineService> logger) : ITimelineService
{
    /// <summary>
    /// One store per service instance, and Program registers this service as a single instance.
    /// </summary>
    private readonly JsonFileStore<Timeline> _store = new(globalAppSettings, "timelines.json");

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws when two stored timelines share the key; an unknown key gives
        // null.
        return Task.FromResult(_store.Load().SingleOrDefault(t => t.TimelineKey == timelineKey));
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _store.GetAllAsync();

    /// <summary>
    /// The factory ignores the current list, so the timeline is saved exactly as given; the key is
    /// what matches an existing entry.
    /// </summary>
    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) =>
        _store.SaveAsync(_ => timeline, (a, b) => a.TimelineKey == b.TimelineKey);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        await _store.RemoveAllAsync(t => t.TimelineKey == timelineKey).ConfigureAwait(false);
        // This is logged even when no timeline had the key; a null user id is logged as it is.
        logger.LogInformation("Timeline {timelineKey} deleted by {userId}: {reason}", timelineKey, deletedByUserId, reason);
    }
}
