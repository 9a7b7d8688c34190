/*
 * Holds the part of the user service that checks permitted operations, creates users, toggles
 * whether a user is active and changes a user's email. Permission checks and user creation both
 * first ask whether the user count is below the license limit. When it is not, new users are still
 * saved but archived. All reads and writes go through _userDatabase, and creation and email
 * changes run inside Profiler.Task scopes.
 */
namespace Oblatix.ManicTime.Server.Users;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Shared;
using Shared.AppSettings;
using Shared.Users;
using Shared.Profiling;

public partial class UserService : IUserService
{
    /// <summary>
    /// Builds the full set of operations allowed on user from the authentication type, the caller's
    /// id and the license headroom, then checks whether the requested operation is in it.
    /// </summary>
    public async Task<bool> IsOperationAllowedAsync(
        ServerUser user,
        ServerUserOperation serverUserOperation,
        int currentUserId,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        return usersOperationBuilder.GetUserOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.CreateUserAsync");
        // The cast throws InvalidCastException when the source is not a ManicTimeUser.
        var user = (ManicTimeUser)manicTimeUser;
        // A missing lock secret, a missing username or an invalid email throws before any hashing
        // or database access.
        if (string.IsNullOrEmpty(user.LockSecret) ||
            string.IsNullOrEmpty(user.Username) ||
            !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }
        // Only this hash is stored; every plain and remote password field below is passed as null.
        var passwordHash = SecretHasher.Hash(user.LockSecret);

        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var newUser = ServerUser.CreateNew(
            userType: "ManicTime",
            userKey: user.UserKey,
            username: user.Username,
            displayName: user.DisplayName,
            email: null,
            remoteEmail: null,
            password: null,
            remotePassword: null,
            passwordHash: passwordHash,
            isActive: 1,
            lastLoginUtc: null);

        // Going over the license limit does not block creation: the user is saved in archived
        // form.
        if (isUserCountBelowLicenseLimit == false)
        {
            newUser = newUser.Archive();        
        }

        return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> ChangeUserIsActiveStateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Matches on user type plus key. More than one match makes SingleOrDefault throw, and no
        // match returns null to the caller.
        var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (existingUser == null)
        {
            return null;
        }

        // An active user is deactivated, an inactive one activated.
        var updatedServerUser = existingUser.IsActive == 0 ? existingUser with { IsActive = 1 } : existingUser.Deactivate();
        return await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.ChangeUserEmailAsync");
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // For ManicTime users the email becomes both the username and the key. Windows users keep
        // their identity, and the email goes into remoteEmail. Any other type throws
        // UserNotFoundException.
        switch (user.UserType)
        {
            case "ManicTime":
                user = user.Update(
                        username: email,
                        displayName: user.DisplayName,
                        userKey: email,
                        remoteEmail: null);
                break;
            case "Windows":
                user = user.Update(
                        username: user.Username,
                        displayName: user.DisplayName,
                        userKey: user.UserKey,
                        remoteEmail: email);
                break;
            default:
                throw new UserNotFoundException();
        }

        if (user.PasswordHash != null)
        {
            // Only users with a password hash get this reset. It passes the current hash together
            // with hashes of two freshly generated tokens.
            user = user.ResetPasswordHard(user.PasswordHash, SecretHasher.Hash(_tokenGenerator.Generate()), SecretHasher.Hash(_tokenGenerator.Generate()));
        }
        // Passing CancellationToken.None means the caller's cancellation cannot stop the save once
        // the update has been built.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }
}
