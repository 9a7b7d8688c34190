/*
 * Reads and deletes annual leaves through a JSON file store; every call loads the whole file, and
 * every delete writes it all back.
 */
using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leaves, kept in annualleaves.json in the data folder.
/// </summary>
public class AnnualLeaveDatabase(GlobalAppSettings globalAppSettings)
{
    private readonly JsonFileStore<AnnualLeave> _store = new(globalAppSettings, "annualleaves.json");

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => _store.GetAllAsync();

    /// <summary>
    /// Removes every leave with that id; an unknown id still rewrites the file, unchanged.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _store.RemoveAllAsync(a => a.Id == id);
}
