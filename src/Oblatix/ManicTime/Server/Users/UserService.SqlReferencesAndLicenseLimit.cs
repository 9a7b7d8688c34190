/*
 * Part of the user service that erases a user's stored data, builds user-source objects and checks
 * the seat limit from the license. RemoveAllUserReferencesAsync first deletes every database row
 * tied to the user's id, one statement at a time, then removes the user's folders and files under
 * the data directories. CreateUserSource only wraps its arguments in a new ManicTimeUser.
 * IsUserCountBelowLicenseLimitAsync reads the license status and either answers true at once or
 * hands the decision to WhetherLicenseIsSatisfiedAsync.
 */
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Dapper;
using Oblatix.ManicTime.Server.Appearance;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Data.SqlClient;
using SqlKata.Execution;
using Oblatix.ManicTime.Server.Data;
using IUserSource = Oblatix.ManicTime.Shared.Users.IUserSource;
using ManicTimeUser = Oblatix.ManicTime.Shared.Users.ManicTimeUser;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Deletes everything stored for the user's UserId, first in the database and then on disk.
        /// Each statement runs separately with no transaction shown, so an exception stops the
        /// method and leaves earlier deletions in place while later tables and files keep their
        /// data.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // The query factory lives until the method returns, so every statement below goes
            // through this one instance.
            using var database = QueryFactoryProvider.Create();
            // Preset child tables are cleared by joining to Report_Preset on PresetId, so these
            // rows must go while their parent preset rows still exist; otherwise the join would
            // find nothing and the rows would stay behind. This first statement passes no
            // cancellation token, unlike the rest.
            await database.StatementAsync(@"DELETE Report_PresetWeekdays
FROM
    Report_PresetWeekdays p
    INNER JOIN Report_Preset rp ON rp.PresetId = p.PresetId
WHERE rp.UserId = @userId;",
                param: new { userId = user.UserId });
            await database.StatementAsync(@"DELETE Report_PresetApplications
FROM
    Report_PresetApplications p
    INNER JOIN Report_Preset rp ON rp.PresetId = p.PresetId
WHERE rp.UserId = @userId;",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE Report_PresetTags
FROM
    Report_PresetTags p
    INNER JOIN Report_Preset rp ON rp.PresetId = p.PresetId
WHERE rp.UserId = @userId;",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE Report_PresetWorkingHours
FROM
    Report_PresetWorkingHours p
    INNER JOIN Report_Preset rp ON rp.PresetId = p.PresetId
WHERE rp.UserId = @userId;",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE Report_PresetTimeline
FROM
    Report_PresetTimeline p
    INNER JOIN Report_Preset rp ON rp.PresetId = p.PresetId
WHERE rp.UserId = @userId;",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Schedule child tables are found through Report_Schedule.CreatedForUserId, so they
            // are deleted before the schedule rows themselves.
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleTimelines WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleUserEnabled WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleUserGroupEnabled WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Runs only after its three child tables above, whose subqueries depend on these rows.
            await database.StatementAsync(@"DELETE FROM Report_Schedule WHERE CreatedForUserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Removes classification links to the user's tags before the Tag rows are deleted
            // further down. Only tags whose TagTypeId has a matching EnumTagType row pass the
            // inner join.
            await database.StatementAsync(@"DELETE FROM ClassificationDefinitionTags WHERE TagId IN (SELECT t.TagId FROM Tag t INNER JOIN EnumTagType tt ON tt.TagTypeId = t.TagTypeId WHERE t.UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Runs over the same preset child tables as the join-based deletes above, this time
            // selecting them through an IN subquery on Report_Preset.
            await database.StatementAsync(@"DELETE FROM Report_PresetWeekdays WHERE PresetId IN (SELECT PresetId FROM Report_Preset WHERE UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report_PresetApplications WHERE PresetId IN (SELECT PresetId FROM Report_Preset WHERE UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report_PresetTags WHERE PresetId IN (SELECT PresetId FROM Report_Preset WHERE UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report_PresetWorkingHours WHERE PresetId IN (SELECT PresetId FROM Report_Preset WHERE UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report_PresetTimeline WHERE PresetId IN (SELECT PresetId FROM Report_Preset WHERE UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Parent preset rows are deleted only after every table reached through their
            // PresetId.
            await database.StatementAsync(@"DELETE FROM Report_Preset WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Template definitions are reached through ReportTemplate.CreatedByUserId, so they are
            // deleted before ReportTemplate itself.
            await database.StatementAsync(@"DELETE FROM ReportTemplate_FilterDefinition WHERE ReportTemplateId IN (SELECT ReportTemplateId FROM ReportTemplate WHERE CreatedByUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM ReportTemplate_RenderingDefinition WHERE ReportTemplateId IN (SELECT ReportTemplateId FROM ReportTemplate WHERE CreatedByUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM ReportTemplate WHERE CreatedByUserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // From here on, each table holds its own UserId column and can be cleared directly,
            // with no lookup through a parent table.
            await database.StatementAsync(@"DELETE FROM EnumFilterKey WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM FilterItem WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM EnumAppUsageTemplateType WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM AppUsageReportTemplate WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM EnumAppUsageExportParamType WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM AppUsageExportParam WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TagRule WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TimelineImportSetting WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TimelineImportTag WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TimelineImporterStatus WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TimelineName WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM TimelineWriteAccess WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserApplication WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserClassification WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserDate WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserDateBlockSummary WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserTag WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserTagDaySummary WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserTagSummary WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserWebpage WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Default tag values go before the Tag rows they are stored with.
            await database.StatementAsync(@"DELETE FROM Tag_DefaultValue WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Tag rows are deleted late because the ClassificationDefinitionTags statement above
            // finds its rows through them.
            await database.StatementAsync(@"DELETE FROM Tag WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Last database step. After this the cleanup moves to files under the data
            // directories.
            await database.StatementAsync(@"DELETE FROM PropertyDefinitionGroup WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);

            // Each folder under the presets directory is named after a user id. If the root
            // directory does not exist, EnumerateDirectories throws and the file cleanup stops
            // here.
            foreach (var presetsFolder in Directory.EnumerateDirectories(DataDirectoryProvider.ReportPresetsDirectory))
            {
                // A folder whose name does not parse as an int, such as "shared", is skipped
                // rather than treated as an error.
                if (!int.TryParse(Path.GetFileName(presetsFolder), out var userIdFromDirName))
                {
                    continue;
                }

                // Only an exact numeric match is deleted. Folder "42" is removed for UserId 42,
                // and "042" also parses to 42 and is removed too.
                if (userIdFromDirName == user.UserId)
                {
                    // Recursive delete removes the folder along with all files and subfolders
                    // inside it.
                    Directory.Delete(presetsFolder, recursive: true);
                }
            }

            // Scheduled report folders use the same naming as presets: a folder named with the
            // numeric user id.
            foreach (var schedulesFolder in Directory.EnumerateDirectories(DataDirectoryProvider.ScheduledReportsDirectory))
            {
                if (!int.TryParse(Path.GetFileName(schedulesFolder), out var userIdFromDirName))
                {
                    continue;
                }

                if (userIdFromDirName == user.UserId)
                {
                    Directory.Delete(schedulesFolder, recursive: true);
                }
            }

            var extensionsFolder = DataDirectoryProvider.ReportTemplateExtensionsDirectory;
            // Goes one level down: for each subfolder of the extensions directory, every file in
            // it is checked. Files directly in the root folder are not looked at.
            foreach (var templateFile in Directory.EnumerateDirectories(extensionsFolder).SelectMany(Directory.EnumerateFiles))
            {
                // The whole file name, extension included, must parse as an int. A file named "42"
                // matches UserId 42, but "42.xml" fails to parse and is skipped.
                if (!int.TryParse(Path.GetFileName(templateFile), out var userIdFromDirName))
                {
                    continue;
                }

                if (userIdFromDirName == user.UserId)
                {
                    File.Delete(templateFile);
                }
            }

            // The image settings folder path is built per user id by TimelineImagesModule.
            var imageSettingsFile = TimelineImagesModule.GetImageSettingsFolderForParticularUser(user.UserId);
            // Existence is checked first because a user may never have saved image settings, and
            // Directory.Delete throws on a missing path.
            if (Directory.Exists(imageSettingsFile))
            {
                Directory.Delete(imageSettingsFile, recursive: true);
            }
        }

        /// <summary>
        /// Optional values default to null and are passed on unchanged. No validation happens here.
        /// </summary>
        public IUserSource CreateUserSource(string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null, string passwordResetSecret = null)
        {
            // Arguments are passed by position, so their order here must match the ManicTimeUser
            // constructor parameters.
            return new Shared.Users.ManicTimeUser(username,
                displayName,
                password,
                token,
                cookieSecret,
                lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// Returns true without counting users when the license sets no seat cap; otherwise the
        /// result comes from WhetherLicenseIsSatisfiedAsync.
        /// </summary>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(
            CancellationToken cancellationToken = default)
        {
            // When GetStatus returns null the limit becomes 0, not null, so that case skips the
            // early return below. When a status exists, MaxSeats is used as it stands and may
            // itself be null.
            var userCountLimit = _licenseReader.GetStatus() is { } license ? license.FreeUpgradeLicense.MaxSeats : 0;
            // A null MaxSeats means no seat cap. For example, a status whose
            // FreeUpgradeLicense.MaxSeats is null returns true here.
            if (userCountLimit is null)
            {
                return true;
            }

            // Both a numeric cap, for example MaxSeats 10, and the 0 from a missing status reach
            // this call. The limit value itself is not passed along.
            return await WhetherLicenseIsSatisfiedAsync(cancellationToken: cancellationToken);
        }
    }
}
