/*
 * Refreshes a stored user's display name, username and e-mail from Windows account data, but only
 * when the global authentication type is "Windows". UpdateNamesFromActiveDirectory walks the users
 * one by one and awaits each update before starting the next.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Common.Security;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory", null);
		foreach (var user in users)
		{
			await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory", null);
		// The user's key is read as a security id. Under any other authentication type, or when no
		// account maps to that id, the method returns without changes.
		WindowsUser? windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() != "Windows"
			? null
			: _windowsUserFinder.FindBySecurityId(user.UserKey);
		if (windowsUser == null)
		{
			return;
		}

		// The details lookup is cancelled after 30 seconds or when the caller cancels, and it may
		// return null.
		var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
		// The user is saved only when something differs. A null name or e-mail from the directory
		// counts as no change, so the stored values are kept instead of being cleared.
		if ((details?.Name == null || user.DisplayName == details.Name)
			&& user.Username == windowsUser.Username
			&& (details?.Email == null || user.Email == details.Email))
		{
			return;
		}

		await _userDatabase.SaveAsync(user.Update(windowsUser.Username, details?.Name ?? user.DisplayName, user.UserKey, details?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
	}
}
