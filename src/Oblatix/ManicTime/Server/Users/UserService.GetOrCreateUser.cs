/*
 * Finds server users by their source's user type and key, creating them on first sight, and works
 * out which operations each user may perform. GetOrCreateUserAsync, under a lock keyed by type and
 * key, returns the stored user after syncing its username, or builds and saves a new one, archived
 * once the license limit is reached. The batch GetAsync calls it for each source in turn.
 */
using System.Linq;
using System.Threading;
using System;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(
			int currentUserId,
			IEnumerable<ServerUser> users,
			CancellationToken cancellationToken)
		{
			// The authentication type and license state are read once and shared by every user's
			// operation set.
			var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
			var isBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
			var usersOperationBuilder =
				new UsersAllowedOperationsBuilder(
					new UserAllowedOperationsBuilder(
						authenticationType: authenticationType,
						currentUserId: currentUserId,
						isBelowLicenseLimit: isBelowLicenseLimit));
			// ToDictionary throws if two users share a UserId.
			return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetUserOperations);
		}

		public async Task<ServerUser> GetAsync(
			IUserSource userSource,
			CancellationToken cancellationToken)
		{
			using var taskProfiling = Profiler.Task("UserService.GetAsync");
			return (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		}

		public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
		{
			using var taskProfiling = Profiler.Task("UserService.GetOrCreateUserAsync");
			// The lock spans lookup and creation, so two concurrent calls for the same formatted
			// type and key cannot both miss and both save a new user.
			using var lockToken = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

			var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			if (existingUser != null)
			{
				// A null source username counts as empty, so a stored "" against a null source
				// triggers no save.
				if (existingUser.Username != (userSource.Username ?? ""))
				{
					existingUser =
						await _userDatabase.SaveAsync(
							existingUser.Update(
								username: userSource.Username ?? "",
								displayName: existingUser.DisplayName,
								userKey: existingUser.UserKey,
								passwordHash: null),
							cancellationToken).ConfigureAwait(false);
				}

				return new GetOrCreateUserResult(existingUser, true);
			}

			// This is an exact type match, so a subclass of ManicTimeUser falls through to
			// creation.
			if (userSource.GetType() == typeof(ManicTimeUser))
			{
				throw new UserNotFoundException();
			}
			using var taskCreateNewProfiling = Profiler.Task("CreateUser");
			// Details are fetched with a 10-second timeout; null details leave the display name
			// empty and the email null.
			var ssoUserDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
			var newUser = ServerUser.CreateNew(
				userType: userSource.UserType,
				userKey: userSource.UserKey,
				username: userSource.Username ?? "",
				displayName: ssoUserDetails?.Name ?? "",
				email: ssoUserDetails?.Email,
				archiveId: null,
				passwordHash: null,
				passwordResetToken: null,
				passwordResetTokenExpiration: null,
				totalTimeMuteConsentVersion : 0,
				passwordResetSecurity : null
				);

			// Over the limit the user is still saved, but archived.
			if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
			{
				newUser = newUser.Archive();
			}

			newUser =
				await _userDatabase
					.SaveAsync(
						newUser,
						cancellationToken)
					.ConfigureAwait(false);

			return new GetOrCreateUserResult(newUser, false);
		}

		public async Task<ServerUser[]> GetAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			var res = new List<ServerUser>();

			// Sources are processed one at a time in order, and any exception, such as
			// UserNotFoundException, stops the whole batch.
			foreach (var userSource in userSources)
			{
				var result = await this.GetOrCreateUserAsync(
					userSource: userSource,
					cancellationToken: cancellationToken).ConfigureAwait(false);

				res.Add(result.User);
			}

			return res.ToArray();
		}
	}
}
