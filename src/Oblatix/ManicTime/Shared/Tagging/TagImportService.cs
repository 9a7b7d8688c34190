using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Merge
}

public class TagImportService(TimelineService timelineService)
{
    /// <summary>
    /// Merge adds the source's tags that the target does not hold yet, to the target as stored now.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var current = await timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        await timelineService.SaveTimelineAsync(current with { Tags = current.Tags.Union(source.Tags).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
