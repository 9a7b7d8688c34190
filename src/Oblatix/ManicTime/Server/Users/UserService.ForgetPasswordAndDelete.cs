/*
 * Handles password-reset requests and user deletion against the user database. ForgetPasswordAsync
 * finds one user by type and key, refuses locked accounts, and saves a hashed reset secret with
 * its date. DeleteAsync saves a deleted copy of the user and then removes references through that
 * saved copy. The private helpers drop custom work-time entries that list a user id and delete the
 * timelines that user owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ForgetPasswordAsync", null);

        // Both the secret and the date are required. Missing either throws instead of returning
        // null.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        // SingleOrDefault throws if more than one user matches, and yields null when none does.
        ServerUser? user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        // A non-empty LockSecret marks a locked account. Locked or unknown users get null and
        // nothing is saved.
        if (user is null || !string.IsNullOrEmpty(user.LockSecret))
            return null;

        // Only the hash of the reset secret is passed on for storage.
        ServerUser updated = user.ForgetPassword(SecretHasher.Hash(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

        return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.Delete", null);

        ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

        ServerUser? user = users.SingleOrDefault();

        // Missing or already-deleted users return quietly, so repeated calls do nothing further.
        if (user == null || user.Deleted)
            return;

        ServerUser deletedUser = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

        await RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot(null, false);

        // OpenID Connect with multitenancy uses the default updater, and anything else uses the
        // global-scope one. Both lookups use CancellationToken.None, so only the commit can be
        // cancelled.
        IGlobalAppSettingsUpdater globalUpdater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        using (globalUpdater)
        {
            List<CustomWorkTimeSettings> customWorkTimeSettings = globalUpdater.GetWorkTimeCustomWorkTime();
            // A whole entry is removed when its UserIds contains the id. Entries with null UserIds
            // never match.
            CustomWorkTimeSettings[] deletedWorkTimeSettings = customWorkTimeSettings.Where(f => f.UserIds?.Contains(userId) == true).ToArray();
            // The commit happens only when at least one entry was removed.
            if (deletedWorkTimeSettings.Any())
            {
                customWorkTimeSettings.RemoveRange(deletedWorkTimeSettings);
                globalUpdater.SetWorkTimeCustomWorkTime(customWorkTimeSettings);

                await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Null timelines fail the OwnerId test and are skipped. Each owned timeline is deleted in
        // turn with the reason "DeleteUser".
        IEnumerable<Shared.Timelines.Timeline> userTimelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t?.OwnerId == userId);
        foreach (Shared.Timelines.Timeline timeline in userTimelines)
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
