/// <summary>
/// The stored licence key with the details looked up for it. The trial has no expiry, no seat
/// figure and no edition.
/// </summary>
internal record LicenseInfo(LicenseKey LicenseProductLicense, LicenseDetails FreeUpgradeLicense)
{
    public static readonly LicenseInfo Trial = new(LicenseKey.Empty, new LicenseDetails(false, null, null, null));
}
