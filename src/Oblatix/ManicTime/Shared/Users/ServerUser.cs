namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Secrets are kept only protected or hashed: the password by PasswordHasher, the
/// lock and reset secrets by SecretHasher.Hash, the token and cookie secret as hashes.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    public string? RemoteEmail { get; init; }
    public string? PasswordHash { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public int IsActive { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// A new user has no id until it is saved. passwordHash carries the protected lock secret of
    /// a new local account; the other arguments that no user keeps here are not stored.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName = null,
        string? email = null, string? remoteEmail = null, string? password = null, string? remotePassword = null,
        string? passwordHash = null, int isActive = 1, DateTime? lastLoginUtc = null, int? archiveId = null,
        string? passwordResetToken = null, DateTime? passwordResetTokenExpiration = null,
        int totalTimeMuteConsentVersion = 0, string? passwordResetSecurity = null)
    {
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            DisplayName = displayName,
            Email = email,
            RemoteEmail = remoteEmail,
            PasswordHash = password,
            LockSecret = passwordHash,
            PasswordResetSecret = passwordResetToken,
            PasswordResetDate = passwordResetTokenExpiration,
            IsActive = isActive
        };
    }

    /// <summary>
    /// A null email, remote email or password hash keeps the stored value.
    /// </summary>
    public ServerUser Update(string username, string? displayName, string userKey, string? email = null,
        string? remoteEmail = null, string? passwordHash = null)
    {
        return this with
        {
            Username = username,
            DisplayName = displayName,
            UserKey = userKey,
            Email = email ?? Email,
            RemoteEmail = remoteEmail ?? RemoteEmail,
            PasswordHash = passwordHash ?? PasswordHash
        };
    }

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { IsActive = 0 };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        this with { LockSecret = null, PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// A reset with the requested secret uses the request up.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        ResetPasswordHard(passwordHash, token, cookieSecret).RemoveResetPassword();

    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
        this with { PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
