/*
 * Removes stored references to a user and then deletes the user record. The first group of
 * deletions runs inside a user context scope built for this user with AuthorizationToken.NotSet
 * and the user's settings scope. The rest runs after that scope is disposed: team memberships,
 * custom work time settings, screenshots, user-scoped settings and assignment entries. Assignments
 * are handled in only one of the two places, depending on whether multitenancy is enabled. The
 * user record is deleted last.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.ProductivityAndCategories.OverrideLocks;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.AllowedLeaves;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.ProductivityAndCategories.OverrideLocks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
  private async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
  {
    using var _ = Profiler.Task("UserService.RemoveAllUserReferences", null);
    // Timelines, server roles, leaves, notifications and annual leaves are removed while a context
    // for this user is open.
    using (var scope = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
    {
      await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

      await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
      await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
      await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

      // Delete user from AnnualLeaves
      var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        .Where(al => al.Users.Any(a => a.UserId == user.UserId))
        .ToArray();
      // Each annual leave that lists the user is deleted whole, not edited to drop the user. These
      // deletes pass CancellationToken.None, so the caller's token does not stop them.
      foreach (var annualLeave in annualLeaves)
        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);

      // With multitenancy on, leave types, tag combination lists and every assignment are deleted
      // for the whole tenant. The user-only assignment removal further down is then skipped.
      if (_multitenancySettings.Enabled)
      {
        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

        var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
        using (assignmentUpdater)
        {
          assignmentUpdater.DeleteAll();
          await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
      }
    }

    var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    // Only teams that contain the user are saved again, with that member removed.
    foreach (var team in teams)
    {
      if (team.Members.Any(m => m.UserId == user.UserId))
        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
    }

    await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

    await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
    // Delete from settings
    using (var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken: cancellationToken).ConfigureAwait(false))
    {
      // Every root key under the user's settings scope is deleted. Nothing is persisted until
      // CommitAsync.
      foreach (var rootKey in updater.GetAllRootKeys())
        updater.Delete(rootKey);

      updater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

      await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    // Delete from assignment overrides
    if (!_multitenancySettings.Enabled)
    {
      var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
      using (assignmentUpdater)
      {
        // Only AssignmentEntityUser entries whose UserId matches this user are removed.
        assignmentUpdater.DeleteRange(e => e is AssignmentEntityUser a && a.UserId == user.UserId);
        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
      }
    }
    // Delete User
    await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
  }
}
