/*
 * Stores a license key in the global client settings. A licensed key must first resolve to
 * registered license info. The key string is then wrapped in a licensing DTO and validated. It is
 * merged into the global settings under the Licensing entry and committed.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater(
    GlobalAppSettings globalAppSettings,
    ILicenseInfoSource licenseInfoSource)
{
    public async Task UpdateLicenseAsync(
        LicenseKey licenseKey,
        CancellationToken cancellationToken = default)
    {
        // Only licensed keys are looked up in the license info source; other kinds go straight to
        // building the DTO.
        if (licenseKey.Kind == LicenseKind.Licensed)
        {
            var license = licenseInfoSource.GetLicenseInfo(licenseKey.Key, licenseKey.Signature);
            if (license == null)
                throw new InvalidOperationException(
                    "LicenseInformation not registered");
        }

        var licensing = new ClientSettingsLicensingDto
        {
            License = licenseKey.ToKeyString()
        };
        LicenseValidator.Validate(licensing);

        // The updater is disposed when the method exits, so the read, the set and the commit below
        // all go through this one instance.
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                .Update(nameof(ClientSettingsDto.Licensing), licensing)
                .Serialize()
        });
        // Without this commit the settings set on the updater above are not persisted by this
        // method.
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
