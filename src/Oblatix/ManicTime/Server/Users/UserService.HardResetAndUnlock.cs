/*
 * Each method loads one user through a database query, checks preconditions, applies a change
 * through a method on that user that returns the updated user, then saves it and returns or
 * discards the saved result. ResetPasswordHardAsync and UnlockUserAsync follow the same path. They
 * hash the new password with the password hasher and reduce token and cookie secret to SHA-512
 * values before handing them to the user. Each call opens a profiler task that is disposed when
 * the method ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
    /// <summary>
    /// Throws before any lookup if password, token or cookie secret is null or empty, and returns
    /// null when no user matches the type and key.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken) {
        using var profileLogEntry = Profiler.Task("UserService.ResetPasswordHardAsync", null);

        if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if the query yields more than one user, so type and key must
        // identify at most one user.
        var user = users.SingleOrDefault();
        if (user == null) {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretHasher.ToSha512(manicTimeUser.Token);
        var cookieSecret = SecretHasher.ToSha512(manicTimeUser.CookieSecret);
        // Only the hashed values reach the user object; the plain password, token and cookie
        // secret go no further.
        var result = user.ResetPasswordHard(passwordHash, token, cookieSecret);

        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Unlike the other lookups here, a missing user raises ArgumentException instead of returning
    /// null, and nothing is returned.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken) {
        using var profileLogEntry = Profiler.Task("UserService.SetMailErrorAsync", null);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null) {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // Only users of type "ManicTime" with a non-empty LockSecret may record a mail error; a
        // null mailError is passed through as is.
        if (user.UserType != "ManicTime") {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret)) {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken) {
        using var profileLogEntry = Profiler.Task("UserService.SetPrimaryTeamAsync", null);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null) {
            return null;
        }

        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken) {
        using var profileLogEntry = Profiler.Task("UserService.UnlockUserAsync", null);
        // The cast throws InvalidCastException when the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret)) {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        // This lookup ignores the caller's token by passing CancellationToken.None; cancellation
        // is honoured only by the save.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();

        // The stored lock secret is decrypted and compared as plain text with the supplied one. A
        // missing user, a missing stored secret or a mismatch all return null rather than
        // throwing.
        if (serverUser == null || serverUser.LockSecret == null || SecretHasher.Decrypt(serverUser.LockSecret) != manicTimeUser.LockSecret) {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = SecretHasher.ToSha512(manicTimeUser.Token);
        var cookieSecret = SecretHasher.ToSha512(manicTimeUser.CookieSecret);
        var result = serverUser.Unlock(passwordHash, token, cookieSecret);

        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }
}
