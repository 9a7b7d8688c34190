using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A tenant's list of tag combinations; its other values are kept as they were stored.
/// </summary>
public record TagCombinationList(int Id, int? TenantId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

/// <summary>
/// Tag combination lists, kept in tagcombinationlists.json in the data folder.
/// </summary>
public class TagCombinationListDatabase(GlobalAppSettings globalAppSettings, IUserAccessor userAccessor)
{
    private readonly JsonFileStore<TagCombinationList> _store = new(globalAppSettings, "tagcombinationlists.json");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _store.RemoveAllAsync(l => l.TenantId == userAccessor.User.UserId);
}
