/*
 * Works out the current license from the global client settings. It reads the stored license
 * string and parses it into a LicenseKey, and for a licensed key it asks the ILicenseInfoSource
 * for details, returning null whenever no license resolves.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings _globalAppSettings;

    private readonly ILicenseInfoSource _licenseKeyDecryptor;
    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, ILicenseInfoSource licenseKeyDecryptor)
    {
        _globalAppSettings = globalAppSettings;
        _licenseKeyDecryptor = licenseKeyDecryptor;
    }

    public LicenseInfo GetStatus()
    {
        var clientSettingsDto = _globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licenseClientSettings = clientSettingsDto?.Licensing;

        // Runs before parsing, and receives the Licensing section even when it is null.
        LicenseValidator.Validate(licenseClientSettings);

        var licenseKey = LicenseKey.Parse(licenseClientSettings?.License);

        if (licenseKey == null)
            return null;
        
        // Trials return the shared LicenseInfo.Trial without consulting the info source.
        if (licenseKey.Kind == LicenseKind.Trial)
            return LicenseInfo.Trial;

        var licenseDetails = _licenseKeyDecryptor.GetLicenseInfo(licenseKey.Key, licenseKey.Signature);

        if (licenseDetails == null)
            return null;
        
        return new LicenseInfo(licenseKey, licenseDetails);
    }
}
