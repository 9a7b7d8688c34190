namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read. All includes archived users and leaves out those marked as deleted.
/// User keys match with case ignored.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public int[]? UserIds { get; init; }
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public bool Matches(ServerUser user)
    {
        return (UserType == null || user.UserType == UserType)
            && (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase))
            && (UserIds == null || UserIds.Contains(user.UserId))
            && (IncludeArchived || !user.Archived)
            && (IncludeMarkedAsDeleted || !user.Deleted);
    }
}
