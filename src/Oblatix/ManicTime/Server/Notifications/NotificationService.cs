using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A notification for a user; its other values are kept as they were stored.
/// </summary>
public record Notification(int Id, int UserId)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }
}

/// <summary>
/// Notifications, kept in notifications.json in the data folder.
/// </summary>
public class NotificationService(GlobalAppSettings globalAppSettings)
{
    private readonly JsonFileStore<Notification> _store = new(globalAppSettings, "notifications.json");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => _store.RemoveAllAsync(n => n.UserId == userId);
}
