namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// An identity that a user is found or created by: its type and key name one user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email);
