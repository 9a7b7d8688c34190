using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        // Loads all timelines and returns the first match. The result is null when the owner has
        // none with this schema.
        return (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.SchemaName == SchemaName);
    }
}
