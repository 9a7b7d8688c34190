/*
 * Loads users by id through the all-users query narrowed to those ids, which may be passed as
 * separate arguments.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Common.Security;

public static class UserDatabaseExtensions
{
    public static Task<ServerUser[]> GetUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken, params int[] userIds)
    {
        return userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }
}
