using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A role grants its operations to its member users, or to every user when it is the default.
/// </summary>
public record ServerRole(string Id, string Name, int[] Users, bool IsDefault, Operation[] Operations);

/// <summary>
/// Server roles, kept in roles.json in the data folder. Without that file there is one
/// administrators role that grants every operation and has no members.
/// </summary>
public class ServerRoleDatabase
{
    public const string AdministratorsRoleId = "administrators";

    private readonly JsonFileStore<ServerRole> _store;

    public ServerRoleDatabase(GlobalAppSettings globalAppSettings)
    {
        _store = new JsonFileStore<ServerRole>(globalAppSettings, "roles.json",
            () => [new ServerRole(AdministratorsRoleId, "Administrators", [], false, Enum.GetValues<Operation>())]);
    }

    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken) => _store.GetAllAsync();

    public Task SaveAsync(ServerRole role, CancellationToken cancellationToken) => _store.SaveAsync(_ => role, (a, b) => a.Id == b.Id);

    public async Task<Operation[]> GetOperationsForUserAsync(int userId, CancellationToken cancellationToken)
    {
        return (await GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(r => r.IsDefault || r.Users.Contains(userId))
            .SelectMany(r => r.Operations)
            .Distinct()
            .ToArray();
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return Task.FromResult(_store.Update(roles =>
        {
            for (var i = 0; i < roles.Count; i++)
                roles[i] = roles[i] with { Users = roles[i].Users.Where(u => u != userId).ToArray() };
            return roles;
        }));
    }
}
