/*
 * Handles two maintenance tasks on stored users, each timed inside a profiler scope. The first
 * finds Windows-type users whose usernames match ignoring case, keeps one per group and renames
 * the others with an "_old" suffix, saving and logging each rename. The second checks a
 * password-reset request against the user's stored reset secret and, if it matches, saves new
 * hashes for the password, token and cookie secret.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RenameDuplicateUsernames"))
            {
                var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                // Grouping ignores case, so "Ann" and "ann" fall into one group; only groups with
                // two or more users go on to be renamed.
                var usersWithDuplicateNames =
                    allUsers.Where(a => a.UserType == "Windows")
                        .GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(a => a.Key, a => a.ToArray())
                        .Where(a => a.Value.Length > 1);
                foreach (var (username, serverUserWithDuplicateNames) in usersWithDuplicateNames)
                {
                    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                        ? _windowsUserFinder.Find(username)
                        : null;
                    // With Windows authentication, the user whose display name equals the
                    // account's full name is kept; otherwise the first in the group is kept.
                    // SingleOrDefault throws if several display names match.
                    var activeUser = windowsUser != null
                        ? serverUserWithDuplicateNames.SingleOrDefault(
                              a => a.DisplayName == windowsUser.FullName) ?? serverUserWithDuplicateNames[0]
                        : serverUserWithDuplicateNames[0];
                    var counter = 0;
                    foreach (var serverUser in serverUserWithDuplicateNames.Where(a => a != activeUser))
                    {
                        // For three renamed "ann" users this gives "ann_old", "ann_old1",
                        // "ann_old2", each built from that user's own username casing.
                        var newUsername = serverUser.Username + "_old" + (counter == 0 ? "" : $"{counter}");
                        await _userDatabase.SaveAsync(serverUser.Update(newUsername, serverUser.DisplayName, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
                        counter++;

                        ApplicationLog.WriteInfo($"User with id {serverUser.UserId} renamed from {serverUser.Username} to {newUsername}.");
                    }
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ResetPasswordAsync"))
            {
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    // Missing input throws, while null is returned only when the user or secret
                    // does not match.
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
                    .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws if the type and key match more than one user.
                var user = users.SingleOrDefault();
                // Fails when there is no user, no pending reset secret, or the decrypted stored
                // secret differs from the supplied one.
                if (user?.PasswordResetSecret == null ||
                    SecretHasher.Decrypt(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
                {
                    return null;
                }

                // Only hashed values are stored: the password goes through the password hasher,
                // the token and cookie secret through SecretHasher.
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var tokenHash = SecretHasher.Hash(manicTimeUser.Token);
                var cookieSecret = SecretHasher.Hash(manicTimeUser.CookieSecret);

                var updatedUser = user.ResetPassword(passwordHash, tokenHash, cookieSecret);

                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
