using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A local account as a request names it: named by its email, keyed by the lower-cased name, with
/// the plain secrets of the request.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => "ManicTime";
    public string UserKey => Username?.ToLowerInvariant() ?? "";
    public string Username { get; }
    public string? DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    public DateTime? PasswordResetDate { get; set; }

    public bool ValidateEmail()
    {
        return MailAddress.TryCreate(Username, out var address) && address.Address == Username;
    }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Details come from this object alone, and the username is reported as the email.
        return Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
    }
}
