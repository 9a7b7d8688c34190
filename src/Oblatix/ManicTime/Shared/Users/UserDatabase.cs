/*
 * Keeps server users in users.json through a JSON file store, filters every read with
 * UserDatabaseQuery.Matches, and gives a new user the next free id when it is saved.
 */
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user store: users.json in the data folder.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private readonly JsonFileStore<ServerUser> _store;

    public UserDatabase(GlobalAppSettings globalAppSettings)
    {
        _store = new JsonFileStore<ServerUser>(globalAppSettings, "users.json");
    }

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        return Task.FromResult(_store.Load().Where(query.Matches).ToArray());
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
    {
        return GetAsync(UserDatabaseQuery.All, cancellationToken);
    }

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // A user with UserId 0 is new and gets the highest stored id plus one (stored ids 2 and 5
        // give 6; an empty store gives 0 + 1 = 1). The second delegate matches records by UserId.
        return _store.SaveAsync(
            users => user.UserId == 0 ? user with { UserId = users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1 } : user,
            (a, b) => a.UserId == b.UserId);
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // An id that is not stored removes nothing.
        return Task.FromResult(_store.Update(users => users.RemoveAll(u => u.UserId == userId)));
    }
}
