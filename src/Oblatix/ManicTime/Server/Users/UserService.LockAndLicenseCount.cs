/*
 * Manages server user records through the user database: it resolves or creates users from
 * sources, checks the active user count against the license seat limit, locks a user with a hashed
 * secret, and clears references held by deleted users. Each loop awaits one user at a time, so
 * database calls never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
        {
            // Results are added in the same order as the incoming sources.
            var serverUsers = new List<ServerUser>();

            foreach (var user in userSources)
            {
                var result = await GetOrCreateUserAsync(user, cancellationToken)
                    .ConfigureAwait(false);
                serverUsers.Add(result.User);
            }

            return serverUsers.ToArray();
        }
    }

    public async Task<bool> WhetherLicenseIsSatisfiedAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.GetStatus();
        // Archived users are excluded, so they do not take up a seat.
        var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken)
            .ConfigureAwait(false);

        // The count must be strictly below the limit; with no license the limit falls back to 1,
        // so it is satisfied only when there are zero users.
        return serverUsers.Length < (license?.FreeUpgradeLicense.MaxSeats ?? 1);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.LockUserAsync"))
        {
            // A source of another type makes this cast throw before any lookup.
            var mtUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(mtUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            var serverUsers = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken
            ).ConfigureAwait(false);

            // Type and key should match at most one user; more than one makes SingleOrDefault
            // throw.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null)
            {
                return null;
            }

            // Only the hash of the secret is passed to Lock, not the secret itself.
            var lockedUser = serverUser.Lock(SecretHasher.Hash(mtUser.LockSecret));

            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
        {
            // Marked-as-deleted users must be included in the query, or the Deleted filter below
            // would find none.
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeMarkedAsDeleted = true}, cancellationToken)
                .ConfigureAwait(false);

            foreach (var user in serverUsers.Where(a => a.Deleted))
            {
                await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
