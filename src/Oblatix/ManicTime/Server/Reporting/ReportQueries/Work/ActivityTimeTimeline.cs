/*
 * Immutable record of one owner's activity times on a timeline of one schema, with the span from
 * the first start to the last end.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work{
    public record ActivityTimeTimeline(int OwnerId, string EnvironmentId, string SchemaName, DateTimeSeconds FirstActivityStartTime, DateTimeSeconds LastActivityEndTime, ActivityTime[] ActivityTimes);
}
