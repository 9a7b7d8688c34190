using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Server.ProductivityAndCategories.OverrideLocks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Assignment overrides are kept in assignments.json in the data folder. With multitenancy the
/// updater's tenant is the current user.
/// </summary>
public class AssignmentUpdaterFactory(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings, IUserAccessor userAccessor)
{
    private readonly JsonFileStore<AssignmentEntity> _store = new(globalAppSettings, "assignments.json");

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        int? tenantId = multitenancySettings.Enabled ? userAccessor.User.UserId : null;
        return Task.FromResult(new AssignmentUpdater(_store, tenantId));
    }
}
