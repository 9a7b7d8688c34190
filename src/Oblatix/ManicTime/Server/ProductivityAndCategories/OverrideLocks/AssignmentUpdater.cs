using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.ProductivityAndCategories.OverrideLocks;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.OverrideLocks;

/// <summary>
/// An assignment override of a tenant; its other values are kept as they were stored.
/// </summary>
[JsonDerivedType(typeof(AssignmentEntity), "entity")]
[JsonDerivedType(typeof(AssignmentEntityUser), "user")]
public record AssignmentEntity(int? TenantId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

/// <summary>
/// Changes a copy of the assignment overrides; nothing is stored until CommitAsync. DeleteAll
/// removes the overrides of the updater's tenant.
/// </summary>
public class AssignmentUpdater(JsonFileStore<AssignmentEntity> store, int? tenantId) : IDisposable
{
    private readonly List<AssignmentEntity> _entities = store.Load();

    public void DeleteAll() => _entities.RemoveAll(e => e.TenantId == tenantId);

    public void DeleteRange(Func<AssignmentEntity, bool> match) => _entities.RemoveAll(e => match(e));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(store.Update(items =>
        {
            items.Clear();
            items.AddRange(_entities);
            return items;
        }));
    }

    public void Dispose()
    {
    }
}
