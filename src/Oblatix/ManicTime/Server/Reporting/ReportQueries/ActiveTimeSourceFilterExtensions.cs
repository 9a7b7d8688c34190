/*
 * Picks which timeline schema names a report query reads for active time.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries{
    public static class ActiveTimeSourceFilterExtensions{
        public static Func<string, bool> GetTimelineSchemaFilter(this ActiveTimeSource activeTimeSource, bool forUntaggedTime){
            // Untagged time always takes both computer usage and tags, the same set as
            // ComputerUsageAndTags; any source other than ComputerUsage falls through to tags
            // alone.
            return forUntaggedTime || activeTimeSource == ActiveTimeSource.ComputerUsageAndTags
                ? (a => a == ChangeLogSchemas.ComputerUsage.Type.Name || a == ChangeLogSchemas.Tag.Type.Name)
                : activeTimeSource == ActiveTimeSource.ComputerUsage ? a => a == ChangeLogSchemas.ComputerUsage.Type.Name : a => a == ChangeLogSchemas.Tag.Type.Name;
        }
    }
}
