/*
 * Works out which server users the current user may see. All requests go through
 * GetUsersVisibleToCurrentUserAsync, where a null id list means every user. The checks run in a
 * fixed order. An empty list returns nothing, and multitenancy limits the result to the current
 * user. A list holding only the current user's id skips the database, and a token with
 * ReportsViewAll gets every loaded user. Everyone else gets themselves plus the other team members
 * on whom they hold that right.
 */
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Common.Security;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
	private readonly IUserAccessor _userAccessor;
	private readonly IUserDatabase _userDatabase;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly TeamMembersChecker _teamMembersChecker;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public VisibleUsersChecker(
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		IUserAccessor userAccessor,
		IUserDatabase userDatabase,
		IMultitenancySettings multitenancySettings,
		TeamMembersChecker teamMembersChecker)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_userDatabase = userDatabase;
		_multitenancySettings = multitenancySettings;
		_teamMembersChecker = teamMembersChecker;
	}

	/// <summary>
	/// Returns all users that are visible to current user.
	/// </summary>
	public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
	{
		// A null id list stands for all users, so this loads every user before filtering.
		return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns users from provided array that are visible to current user.
	/// </summary>
	/// <param name="userIdsToCheck">User ids to return. User not in this list won't be returned.</param>
	/// <returns>User visible to current user.</returns>
	public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
	{
		// Only a non-null empty array stops here: for null, null?.Length is null, and null == 0 is
		// false.
		if (userIdsToCheck?.Length == 0)
		{
			return Array.Empty<ServerUser>();
		}

		if (_multitenancySettings.Enabled)
		{
			// With multitenancy on, no one but the current user can be visible, so no database
			// query is made.
			return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
				? new[] { _userAccessor.User }
				: Array.Empty<ServerUser>();
		}

		// Asking only for oneself needs no lookup and no rights check.
		if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
		{
			return new[] { _userAccessor.User };
		}

		var users = userIdsToCheck == null
			? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
			: await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

		// ReportsViewAll on the token grants sight of every loaded user, so the team check is
		// skipped.
		if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ReportsViewAll))
		{
			return users;
		}

		var teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ReportsViewAll, cancellationToken).ConfigureAwait(false);
		// The current user's id is always put into the allowed set. For example, team members 5
		// and 7, current user 3 and requested ids 3, 5 and 9 yield users 3 and 5.
		var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
		return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
	}
}
