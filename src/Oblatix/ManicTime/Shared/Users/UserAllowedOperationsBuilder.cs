namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Works out what the current user may do to one user: nothing to a deleted user; passwords and
/// locks only of local accounts under local authentication, and of an archived one only while
/// the licence has a seat for it; neither deactivating nor deleting oneself.
/// </summary>
public class UserAllowedOperationsBuilder(string? authenticationType, int currentUserId, bool isBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        operations.Add(ServerUserOperation.SetPrimaryTeam);
        if (user.UserType is "ManicTime" or "Windows")
            operations.Add(ServerUserOperation.ChangeEmail);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime" && (!user.Archived || isBelowLicenseLimit))
        {
            operations.Add(ServerUserOperation.ResetPassword);
            operations.Add(ServerUserOperation.Lock);
        }
        if (user.UserId != currentUserId)
        {
            operations.Add(ServerUserOperation.Deactivate);
            operations.Add(ServerUserOperation.Delete);
        }
        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetUserOperations(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
