/*
 * Wraps one JSON object of root keys. Typed getters fall back to defaults when a key is absent,
 * and setters and deletes change only the object in memory. A document without a scope cannot be
 * committed, and the deployment content is read again from the data folder on each call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Controllers.ClientApi.Dto;
using Oblatix.ManicTime.Server.Controllers.ClientApi.Dto.Configuration;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings values read from the store. As an updater it holds a copy of one scope's document
/// and writes it back on CommitAsync.
/// </summary>
internal class AppSettingsDocument : IGlobalAppSettingsUpdater
{
    private readonly SettingsDocumentStore _store;
    private readonly SettingsScope? _scope;
    private readonly JsonObject _values;
    private readonly string _dataDir;

    public AppSettingsDocument(SettingsDocumentStore store, SettingsScope? scope, JsonObject values, string dataDir)
    {
        _store = store;
        _scope = scope;
        _values = values;
        _dataDir = dataDir;
    }

    public string DataDir() => _dataDir;

    public string? AuthenticationType() => Get<string>("AuthenticationType");

    public bool MultitenancyEnabled() => Get<bool>("MultitenancyEnabled");

    public T? Get<T>(string key)
    {
        // A missing key or JSON null gives default(T), such as false for bool; a value of the
        // wrong shape makes Deserialize throw JsonException.
        return _values[key] is { } value ? value.Deserialize<T>() : default;
    }

    public ScreenshotsSettings GetScreenshotsSettings()
    {
        // With no stored value, a settings object of false and null values comes back, so callers
        // never get null.
        return Get<ScreenshotsSettings>("Screenshots") ?? new ScreenshotsSettings(false, null, null, null, false);
    }

    public DeploymentFileDto GetDeploymentContent() => DeploymentFile.Read(_dataDir);

    public ClientSettingsData GetClientSettings() => Get<ClientSettingsData>("ClientSettings") ?? new ClientSettingsData(null);

    public List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime() => Get<List<CustomWorkTimeSettings>>("WorkTimeCustomWorkTime") ?? [];

    /// <summary>
    /// The keys are copied into an array, so the result can be looped over while keys are deleted.
    /// </summary>
    public IEnumerable<string> GetAllRootKeys() => _values.Select(pair => pair.Key).ToArray();

    public void SetClientSettings(ClientSettingsData clientSettings) => Set("ClientSettings", clientSettings);

    public void SetScreenshotsSettings(ScreenshotsSettings screenshotsSettings) => Set("Screenshots", screenshotsSettings);

    /// <summary>
    /// Keeps the other screenshot values and replaces only Enabled, starting from the fallback
    /// settings if none are stored.
    /// </summary>
    public void SetScreenshotsEnabled(bool enabled) => Set("Screenshots", GetScreenshotsSettings() with { Enabled = enabled });

    public void SetWorkTimeCustomWorkTime(List<CustomWorkTimeSettings> customWorkTimeSettings) => Set("WorkTimeCustomWorkTime", customWorkTimeSettings);

    /// <summary>
    /// Removing an absent key does nothing.
    /// </summary>
    public void Delete(string rootKey) => _values.Remove(rootKey);

    /// <summary>
    /// Drops the email report state kept for the user in this scope.
    /// </summary>
    public void CollectUserEmailReportGarbage(int userId, ILogger logger, TimeProvider timeProvider)
    {
        // The log line, with userId and the current UTC time, is written only when an EmailReport
        // key existed.
        if (_values.Remove("EmailReport"))
        {
            logger.LogInformation("Email report state of user {userId} removed at {time}", userId, timeProvider.GetUtcNow());
        }
    }

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        // Writes the whole object, including keys this instance never touched.
        _store.Write(_scope ?? throw new InvalidOperationException("A snapshot cannot be committed."), _values);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Replaces the whole root value; a null value stores JSON null, which Get reads back as
    /// default.
    /// </summary>
    private void Set<T>(string key, T value) => _values[key] = JsonSerializer.SerializeToNode(value);
}
