using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Reads and changes the settings documents kept in the data folder. Without scopes the current
/// user context's scopes are used, else Global.
/// </summary>
public class GlobalAppSettings
{
    private readonly SettingsDocumentStore _store;
    private readonly UserContextAccessor _userContextAccessor;

    public GlobalAppSettings(IConfiguration configuration, UserContextAccessor userContextAccessor)
    {
        DataDirectory = Path.GetFullPath(configuration["DataDir"] ?? "data");
        DataDirectoryProvider.DataDirectory = DataDirectory;
        _store = new SettingsDocumentStore(Path.Combine(DataDirectory, "settings"));
        _userContextAccessor = userContextAccessor;
    }

    public string DataDirectory { get; }

    /// <summary>
    /// Each snapshot reads the stored documents anew, so useCache changes nothing here. Values of
    /// the given scopes override Global's.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(IEnumerable<SettingsScope>? scopes = null, bool useCache = false)
    {
        var values = _store.Read(SettingsScopes.Global[0]);
        foreach (var scope in GetScopes(scopes).Where(s => s != SettingsScopes.Global[0]))
        {
            foreach (var (key, value) in _store.Read(scope))
            {
                values[key] = value?.DeepClone();
            }
        }
        return new AppSettingsDocument(_store, null, values, DataDirectory);
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(IEnumerable<SettingsScope>? scopes = null, bool useCache = false)
    {
        return GetSnapshot(SettingsScopes.Global.Concat(scopes ?? []), useCache);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync(null, cancellationToken);
    }

    /// <summary>
    /// The updater writes the last of the scopes.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(IEnumerable<SettingsScope>? scopes, CancellationToken cancellationToken = default)
    {
        var scope = GetScopes(scopes).Last();
        return Task.FromResult<IGlobalAppSettingsUpdater>(new AppSettingsDocument(_store, scope, _store.Read(scope), DataDirectory));
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync(SettingsScopes.Global, cancellationToken);
    }

    private IEnumerable<SettingsScope> GetScopes(IEnumerable<SettingsScope>? scopes)
    {
        return scopes ?? _userContextAccessor.Current?.SettingsScopes ?? SettingsScopes.Global;
    }
}
