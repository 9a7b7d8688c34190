/*
 * Input record for timeline activity queries: a day range and a timeline predicate.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work{
    public record ActivityTimeTimelineQuery(DateOnly From, DateOnly To, Func<Timeline, bool> Filter);
}
