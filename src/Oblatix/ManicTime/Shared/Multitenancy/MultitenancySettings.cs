using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// With multitenancy each user is their own tenant; the global settings turn it on.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();
}
