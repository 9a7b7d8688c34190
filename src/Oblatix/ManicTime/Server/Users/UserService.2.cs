using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Dapper;
using Oblatix.ManicTime.Server.Admin;
using Oblatix.ManicTime.Server.Appearance;
using Oblatix.ManicTime.Server.Configuration.Settings.TimelineSync;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.EncryptedConfig;
using Oblatix.ManicTime.Server.Extensions;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.LockProvider;
using Oblatix.ManicTime.Server.LockProvider.Locks;
using Oblatix.ManicTime.Server.Reports.ReportPresets;
using Oblatix.ManicTime.Server.Reports.Templates;
using Oblatix.ManicTime.Server.Timelines.TemporaryFileImport;
using Oblatix.ManicTime.Server.SharedPreferences;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.UiHandlers.Web.Controllers;
using Oblatix.ManicTime.Shared.Sync;
using Oblatix.ManicTime.Server.Workday.TargetedWorktimeFullfillCriteria;
using Oblatix.ManicTime.Shared.Report;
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
        /// Moving the refresh timestamp back a year makes the renewed secret count as already
        /// stale, so the user must request a new reset.
        /// </summary>
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // Forget password means that password token expired a long time ago (a year ago)
            // so user has to reset the password once again.
            manicTimeUser.PasswordResetSecretRefreshTimestamp = DateTime.Now.AddYears(-1);
            return await RenewPasswordSecretAsync(manicTimeUser, cancellationToken);
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // Only reset password secret - allow the user to reset the password later.
            return await RenewPasswordSecretAsync(manicTimeUser, cancellationToken);
        }

        /// <summary>
        /// The secret is renewed first, then the password is blanked on the renewed user. The user
        /// keeps a fresh secret but has no working password.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var renewedUser = await RenewPasswordSecretAsync(manicTimeUser, cancellationToken);
            // The empty string is written as the new password, so the old password stops working
            // immediately.
            await UpdateUserPasswordAsync(renewedUser, "", cancellationToken);
            return renewedUser;
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            // The context and its connection are disposed when the method returns.
            using var context = QueryFactoryProvider.Create();

            var update = new
            {
                Email = email,
                UserId = userId
            };

            var updateCommand = new CommandDefinition("UPDATE User SET Email=@Email WHERE UserId = @UserId",
                update, null, null, null, cancellationToken: cancellationToken);

            await context.Connection.ExecuteAsync(updateCommand);
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var context = QueryFactoryProvider.Create();

            // There is no WHERE clause: the reset secret is cleared for every user, not only for
            // expired ones.
            var sqlCommand = new CommandDefinition("UPDATE User SET PasswordResetSecret = null");

            await context.Connection.ExecuteAsync(sqlCommand);
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using var context = QueryFactoryProvider.Create();

            var update = new
            {
                MailError = mailError,
                UserId = userId
            };

            var sqlCommand = new CommandDefinition("UPDATE User SET MailError = @MailError WHERE UserId = @UserId",
                update, null, null, null, cancellationToken: cancellationToken);

            await context.Connection.ExecuteAsync(sqlCommand);
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // Returns null when the account is not found in the directory. In that case the stored
            // user is left untouched.
            var details = UserUtils.GetUserDetailsFromActiveDirectoryOrDefault(user.Username,
                server => new RootDirectory(server),
                _ => new PrincipalContext(ContextType.Domain));
            if (details == null)
            {
                return;
            }

            // First and last name are joined with one space. First "A" and last "B" give "A B". If
            // either part is empty, a stray space is left in the name.
            user.FullName = $"{details.FirstName} {details.LastName}";
            user.Email = details.Email;
            // Both the name and the e-mail are taken from the directory and overwrite the stored
            // values.
            await UpdateUserDetailsAsync(user, cancellationToken);
        }

        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var database = QueryFactoryProvider.Create();
            // Preset child rows go first because they are found through a join on Report_Preset.
            // Once Report_Preset is deleted, they can no longer be located by user.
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
            // Schedule child tables are located through Report_Schedule, so they must be cleared
            // before the schedule rows at the end of this group.
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleTimelines WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleUserEnabled WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(
                @"DELETE FROM Report_ScheduleUserGroupEnabled WHERE ReportScheduleId IN (SELECT ReportScheduleId FROM  Report_Schedule WHERE CreatedForUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report_Schedule WHERE CreatedForUserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Classification links are found through Tag, so they must go before the Tag rows are
            // deleted further down.
            await database.StatementAsync(@"DELETE FROM ClassificationDefinitionTags WHERE TagId IN (SELECT t.TagId FROM Tag t INNER JOIN EnumTagType tt ON tt.TagTypeId = t.TagTypeId WHERE t.UserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // These are matched through Report_Preset by subquery, so they must run before
            // Report_Preset is deleted.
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
            await database.StatementAsync(@"DELETE FROM Report_Preset WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Report WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            // Template child rows are selected by the creator of the template, so they must go
            // before ReportTemplate itself.
            await database.StatementAsync(@"DELETE FROM ReportTemplate_FilterDefinition WHERE ReportTemplateId IN (SELECT ReportTemplateId FROM ReportTemplate WHERE CreatedByUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM ReportTemplate_RenderingDefinition WHERE ReportTemplateId IN (SELECT ReportTemplateId FROM ReportTemplate WHERE CreatedByUserId = @userId)",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM ReportTemplate WHERE CreatedByUserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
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
            // Default values are deleted before Tag, keeping the order of child rows first.
            await database.StatementAsync(@"DELETE FROM Tag_DefaultValue WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM Tag WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);
            await database.StatementAsync(@"DELETE FROM PropertyDefinitionGroup WHERE UserId = @userId",
                param: new { userId = user.UserId }, cancellationToken: cancellationToken);

            // Only subfolders whose name parses as an integer are treated as user IDs. A folder
            // named "42" is removed for user 42, while a folder named "backup" is skipped.
            foreach (var presetsFolder in Directory.EnumerateDirectories(DataDirectoryProvider.ReportPresetsDirectory))
            {
                if (!int.TryParse(Path.GetFileName(presetsFolder), out var userIdFromDirName))
                {
                    continue;
                }

                if (userIdFromDirName == user.UserId)
                {
                    Directory.Delete(presetsFolder, recursive: true);
                }
            }

            // Same naming rule as the presets folders: an integer folder name is a user ID.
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
            // Here files one level down are checked, not folders. The whole file name must parse
            // as an integer, so "42" matches user 42 but "42.xml" is skipped.
            foreach (var templateFile in Directory.EnumerateDirectories(extensionsFolder).SelectMany(Directory.EnumerateFiles))
            {
                if (!int.TryParse(Path.GetFileName(templateFile), out var userIdFromDirName))
                {
                    continue;
                }

                if (userIdFromDirName == user.UserId)
                {
                    File.Delete(templateFile);
                }
            }

            // The per-user image settings folder may never have been created, so it is deleted
            // only when present.
            var imageSettingsFile = TimelineImagesModule.GetImageSettingsFolderForParticularUser(user.UserId);
            if (Directory.Exists(imageSettingsFile))
            {
                Directory.Delete(imageSettingsFile, recursive: true);
            }
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            using var database = QueryFactoryProvider.Create();
            // Hierarchy rows are reached through UserWorktimeTargetSettings. Both this statement
            // and the ShortHistory delete must run before the settings rows are removed.
            await database.StatementAsync(@"
                    DELETE TargetedWorktimeCriteriaHierarchy 
                    FROM TargetedWorktimeCriteriaHierarchy 
                    INNER JOIN UserWorktimeTargetCriteriaType ON UserWorktimeTargetCriteriaType.UserWorktimeTargetCriteriaTypeId = TargetedWorktimeCriteriaHierarchy.CriteriaTypeId 
                    INNER JOIN UserWorktimeTargetSettings ON UserWorktimeTargetSettings.UserWorktimeTargetCriteriaTypeId = UserWorktimeTargetCriteriaType.UserWorktimeTargetCriteriaTypeId
                    WHERE UserWorktimeTargetSettings.UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
            await database.StatementAsync(@"DELETE FROM ShortHistory WHERE ShortHistory.UserWorktimeTargetCriteriaTypeId IN (SELECT UserWorktimeTargetCriteriaTypeId FROM UserWorktimeTargetSettings WHERE UserId = @userId)", param: new { userId = userId }, cancellationToken:cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserWorktimeTargetSettings WHERE UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
            // The remaining tables carry UserId directly, so their order does not affect which
            // rows match.
            await database.StatementAsync(@"DELETE FROM UserWorktimeTargetCriteriaDay WHERE UserWorktimeTargetCriteriaDay.UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserWorktimeTargetCriteriaType WHERE UserWorktimeTargetCriteriaType.UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
            await database.StatementAsync(@"DELETE FROM UserWorktimeTargetDefault WHERE UserWorktimeTargetDefault.UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
            await database.StatementAsync(@"DELETE FROM WorkTimeCustomDefaultUserSettings WHERE WorkTimeCustomDefaultUserSettings.UserId = @userId", param: new { userId = userId }, cancellationToken:cancellationToken);
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            using var database = QueryFactoryProvider.Create();

            // Collect the markers before the Timeline rows are deleted below. Once the user's rows
            // are gone, this query would find nothing and the manifest cleanup loop would not run.
            var timelineServerMarkers = (await database.Query("Timeline")
                .SelectRaw("COUNT(*) AS RecordCount,TimelineServerMarker")
                .Where("UserId", "=", userId)
                .GroupBy("TimelineServerMarker")
                .GetAsync()).Where(x => x.RecordCount > 0).Select(x => x.TimelineServerMarker).ToList();

            // Every timeline row of the user is removed here, whatever its marker. The loop below
            // only sees the markers captured beforehand.
            await database.Query("Timeline")
                .Where("UserId", "=", userId)
                .DeleteAsync();

            // For each marker the user had, count how many timeline rows still match a manifest
            // entry on marker, file name, full path and size.
            foreach (object serverMarkerToDelete in timelineServerMarkers)
            {
                // The left join together with the non-null File_Timeline_Id filter means only
                // manifest entries that still have a matching Timeline row are counted.
                var repeatedTracks = await database
                    .Query("FileManifestLastSeenWithServerMarker as In2")
                    .LeftJoin("Timeline as tl", queryCallback =>
                        queryCallback
                            .On("tl.TimelineServerMarker", "In2.TimelineServerMarker")
                            .On("tl.FileName", "In2.FileName")
                            .On("tl.FullPath", "In2.FullPath")
                            .On("tl.FileSize", "In2.FileSize"))
                    .SelectRaw("COUNT(*) AS RecordCount,tl.File_Timeline_Id,In2.TimelineServerMarker")
                    .Where("tl.File_Timeline_Id", "<>", null)
                    .Where("In2.TimelineServerMarker", serverMarkerToDelete)
                    .GroupBy("tl.File_Timeline_Id")
                    .GetAsync();

                // Appending a zero makes the sum 0 when no group matched, so Sum never runs over
                // an empty sequence. RecordCount arrives as object and is cast to int. For
                // example, groups of 3 and 2 give 5 and the manifest rows stay; no groups gives 0.
                var affectedRowsTotal = repeatedTracks.Where(x => x.RecordCount > 0)
                    .Select(x => x.RecordCount)
                    .Concat(new[] { (object)0 }).Sum(n => (int)n);
                // Manifest rows for a marker are dropped only when no remaining timeline still
                // refers to them.
                if (affectedRowsTotal < 1) 
                {
                    await database.Query("FileManifestLastSeenWithServerMarker")
                        .Where("TimelineServerMarker", serverMarkerToDelete)
                        .DeleteAsync();
                    continue;
                }
            }
            // Unlike the marker-based table, these rows are keyed by user and are removed
            // unconditionally.
            await database.Query("FileManifestLastSeen")
                .Where("UserId", "=", userId).DeleteAsync();

            // This removes FileMetadata rows that none of the four referencing tables point to any
            // more. A row is kept if even one join matches a user. This runs after the user's
            // UserApplication rows were removed elsewhere, so metadata used only by this user can
            // qualify.
            await database.StatementAsync(@"DELETE tl
FROM
    FileMetadata tl
    LEFT JOIN UserApplication ua ON ua.FileMetadataId = tl.FileMetadataId
    LEFT JOIN FileBrowser_FileMetadata fm ON fm.FileMetadataId = tl.FileMetadataId
    LEFT JOIN UserTimeline1Minute ut ON ut.FileMetadataId = tl.FileMetadataId
    LEFT JOIN ShiftBased_DayRange srr ON srr.FileMetadataId = tl.FileMetadataId
WHERE
    ua.UserId IS NULL
    AND fm.UserId IS NULL
    AND ut.UserId IS NULL
    AND srr.UserId IS NULL;", cancellationToken: cancellationToken);

            // The flag is compared as the string "1" against the ManagedByServer column.
            const string managedByServerSetting = "1";
            // A second pass limited to server-managed metadata. It uses NOT EXISTS on the same
            // four tables, so a row survives if any of them still references it.
            await database.Query("FileMetadata")
                .Where("ManagedByServer", managedByServerSetting)
                .WhereNotExists(q => q.From("UserTimeline1Minute").WhereColumns("UserTimeline1Minute.FileMetadataId", "=", "FileMetadata.FileMetadataId"))
                .WhereNotExists(q => q.From("FileBrowser_FileMetadata").WhereColumns("FileBrowser_FileMetadata.FileMetadataId", "=", "FileMetadata.FileMetadataId"))
                .WhereNotExists(q => q.From("UserApplication").WhereColumns("UserApplication.FileMetadataId", "=", "FileMetadata.FileMetadataId"))
                .WhereNotExists(q => q.From("ShiftBased_DayRange").WhereColumns("ShiftBased_DayRange.FileMetadataId", "=", "FileMetadata.FileMetadataId"))
                .DeleteAsync();
        }

        public IUserSource CreateUserSource(string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null, string passwordResetSecret = null)
        {
            return new Shared.Users.ManicTimeUser(username,
                displayName,
                password,
                token,
                cookieSecret,
                lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// The user row is only flagged as deleted and persisted before local accounts are removed.
        /// No data is deleted here.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            serverUser.Deleted = true;
            await UpdateUserAsync(serverUser, cancellationToken);
            await _localAccountProvider.RemoveLocalAccountsInIndicatedEnvironmentsAsync(serverUser,
                cancellationToken: cancellationToken);
            return serverUser;
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(
            CancellationToken cancellationToken = default)
        {
            // A null limit means the licence sets no seat cap, so any count is allowed.
            var userCountLimit = _license.Info.UserCountLimit;
            if (userCountLimit is null)
            {
                return true;
            }

            // With a limit set, the decision is delegated to the avoider's check rather than
            // comparing counts here.
            return await _avoider.IsReasonableAsync(cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Checks and sets user operations allowances according to the user's position in organization, enforcing rights management.
        /// </summary>
        /// <param name="users">List of users to be checked</param>
        /// <param name="currentUserId">User ID of the logged-in user, passed along to <see cref="ITeamService.GetTeamMembersOfManagerAsync"/></param>
        /// <param name="cancellationToken">Cancellation</param>
        /// <returns>Dictionary (key = user ID, value = <see cref="ServerUserOperation"/>) of operations that user can execute over another user in the administration</returns>
        /// <exception cref="ThereWasProblemWithAnnualLeaveException"></exception>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            return await LeaveOfAbsenceUtils.WrapLeaveOfAbsenceExceptionAsync(async () =>
            {
                // This runs before the admin branch. Non-admin callers depend on it passing,
                // otherwise nothing below runs.
                _metadata.CheckAdmin();
                List<ServerUser> usersCopy;
                var userOperations = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
                if (_metadata.IsAdmin())
                {
                    usersCopy = users.ToList();
                }
                else
                {
                    // A non-admin has no rights when teams are disabled, so an empty map is
                    // returned.
                    if (!_teams.IsEnabled())
                    {
                        return userOperations;
                    }

                    // Only users matched against the caller's owned teams are kept for non-admins.
                    // The trailing null check never triggers, because ToList does not return null.
                    usersCopy = users.Where(user =>
                    {
                        return _teams.GetTeamsOwnedByUserId(currentUserId).Any(team => team.TeamId == user.UserId);
                    }).ToList() ?? new List<ServerUser>();
                    // For non-admins the result map starts from what the team service reports for
                    // this manager, replacing the empty map created above.
                    userOperations = await _teams.GetTeamMembersOfManagerAsync(currentUserId,
                        cancellationToken: cancellationToken);
                }

                // Annual leave data is loaded onto the users before their operations are
                // evaluated, since the evaluation may depend on it.
                await _annualLeaveService.RetrieveAndSetAnnualLeavesOfUsersAsync(usersCopy, cancellationToken);
                foreach (var user in usersCopy)
                {
                    // The full input list is passed alongside each filtered user, so the
                    // evaluation can see users outside the filtered set.
                    await SetUserOperationsAsync(user, users, currentUserId, userOperations, cancellationToken);
                }

                return userOperations;
            }, _configuration);
        }

        /// <summary>
        /// Check the allowed operation for a user on target user (user especially created for the operation, not all data should be filled e.g. you can fill only Username)
        /// </summary>
        /// <param name="user">target user</param>
        /// <param name="currentUserId">user ID of the logged-in user, passed along to <see cref="ITeamService.GetTeamMembersOfManagerAsync"/></param>
        /// <param name="serverUserOperation">operation that is evaluated whether it is allowed</param>
        /// <param name="cancellationToken">Cancellation</param>
        /// <returns>Whether a concrete user operation is allowed over target user</returns>
        /// <exception cref="ThereWasProblemWithAnnualLeaveException"></exception>
        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
            ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            return await LeaveOfAbsenceUtils.WrapLeaveOfAbsenceExceptionAsync(async () =>
            {
                // Admins may perform every operation on any user.
                if (_metadata.IsAdmin())
                {
                    return true;
                }

                // Without teams, a non-admin has no operations on anyone.
                if (!_teams.IsEnabled())
                {
                    return false;
                }

                if (!_teams.GetTeamsOwnedByUserId(currentUserId).Any(team => team.TeamId == user.UserId))
                {
                    return false;
                }

                // Leave data is loaded only for this single target user, after the ownership check
                // has passed.
                await _annualLeaveService.RetrieveAndSetAnnualLeavesOfUsersAsync([user], cancellationToken);

                // A user missing from the manager's map gets an empty set, so the check returns
                // false instead of throwing.
                return (await _teams.GetTeamMembersOfManagerAsync(currentUserId,
                        cancellationToken: cancellationToken))
                    .GetValueOrDefault(user.UserId, new HashSet<ServerUserOperation>())
                    .Contains(serverUserOperation);
            }, _configuration);
        }
    }
}
