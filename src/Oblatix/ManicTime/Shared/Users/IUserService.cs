namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The operations that UserService offers on a user.
/// </summary>
public enum ServerUserOperation
{
    ChangeEmail,
    ResetPassword,
    Lock,
    SetPrimaryTeam,
    Deactivate,
    Delete
}

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
