/// <summary>
/// Looks up the details of a licence key; null when the key is not valid for the installation.
/// </summary>
internal interface ILicenseInfoSource
{
    LicenseDetails GetLicenseInfo(string installationId, string licenseKey);
}
