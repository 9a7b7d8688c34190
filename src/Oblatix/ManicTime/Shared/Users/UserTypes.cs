namespace Oblatix.ManicTime.Shared.Users;

public record GetOrCreateUserResult(ServerUser User, bool Existed);

public class UserNotFoundException : Exception
{
    public UserNotFoundException() : base("User not found.")
    {
    }
}

/// <summary>
/// Finds Windows accounts by name or security id.
/// </summary>
public interface IWindowsUserFinder
{
    Oblatix.ManicTime.Server.Users.WindowsUser? Find(string username);

    Oblatix.ManicTime.Server.Users.WindowsUser? FindBySecurityId(string securityIdentifier);
}
