/*
 * Wraps the batch operations lookup for a single user. It passes a one-element array and unwraps
 * the value of the single result entry, and Single throws unless exactly one entry comes back.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
	public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
	{
		var result = await userService.GetUsersOperationsAsync(currentUserId, [user], cancellationToken).ConfigureAwait(false);

		return result.Single().Value;
	}
}
