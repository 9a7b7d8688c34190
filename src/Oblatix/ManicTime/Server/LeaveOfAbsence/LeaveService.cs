using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave; its other values are kept as they were stored.
/// </summary>
public record Leave(int Id, int UserId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

/// <summary>
/// A tenant's kind of leave; its other values are kept as they were stored.
/// </summary>
public record LeaveType(int Id, int? TenantId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

/// <summary>
/// Leaves, kept in leaves.json in the data folder.
/// </summary>
public class LeaveService(GlobalAppSettings globalAppSettings)
{
    private readonly JsonFileStore<Leave> _store = new(globalAppSettings, "leaves.json");

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => _store.RemoveAllAsync(l => l.UserId == userId);
}

/// <summary>
/// Leave types, kept in leavetypes.json in the data folder.
/// </summary>
public class LeaveTypeDatabase(GlobalAppSettings globalAppSettings, IUserAccessor userAccessor)
{
    private readonly JsonFileStore<LeaveType> _store = new(globalAppSettings, "leavetypes.json");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _store.RemoveAllAsync(t => t.TenantId == userAccessor.User.UserId);
}
