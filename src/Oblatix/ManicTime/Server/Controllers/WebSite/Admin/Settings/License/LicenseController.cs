/*
 * Admin UI endpoints under ui-api/license read the stored license, check a candidate name and key
 * without saving them, and save a license or switch back to trial. Get reads the status provider
 * and flattens it into a LicenseViewModel. Check asks the license info source and turns its
 * answer, or its SHA1 exception, into a LicenseCheckResult. Post builds a LicenseKey and hands it
 * to the settings updater. Each action first tests the token for ReadLicenseInfo: Get and Check
 * return an empty answer when it is missing, while Post asserts it.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using Oblatix.ManicTime.Shared.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseInfoSource _licenseDataProvider;
    private readonly LicenseStatusProvider _licenseReader;
    private readonly LicenseSettingsUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services are pulled from the provider here. GetRequiredService throws if
    /// any of them is not registered, so construction fails rather than an action.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseInfoSource>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }
    
    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ReadLicenseInfo))
            return null;

        var license = _licenseReader.GetStatus();
        if (license == null)
            return null;
        // A product license whose Kind is still its default value is treated as trial. The trial
        // answer fills only LicenseType and Quantity.
        if (license.LicenseProductLicense.Kind == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.FreeUpgradeLicense.MaxSeats
            };
        }
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.LicenseProductLicense.Key,
            LicenseKey = license.LicenseProductLicense.Signature,
            FreeUpgradeExpirationDate = license.FreeUpgradeLicense.ExpiryDate.HasValue ? license.FreeUpgradeLicense.ExpiryDate.Value.ToDateTime(TimeOnly.MinValue) : null,
            Quantity = license.FreeUpgradeLicense.MaxSeats,
            LicenseKeyHash = license.FreeUpgradeLicense.Edition
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ReadLicenseInfo))
            return LicenseCheckResult.Null;

        try
        {
            var result =
                _licenseDataProvider.GetLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
            // A null result from the info source means the name and key pair was not recognised.
            if (result == null)
                return LicenseCheckResult.InvalidLicenseKey;
            if (result.IsEnabled)
                return LicenseCheckResult.Expired;
            // On success the error stays null and the expiry date becomes a DateTime at midnight,
            // or null if absent.
            return new LicenseCheckResult(null, result.ExpiryDate?.ToDateTime(TimeOnly.MinValue), result.MaxSeats);
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadLicenseInfo);
        
        LicenseKey license;
        // Only the two known type strings lead to a save. Any other value, null included, returns
        // without changing the stored license.
        switch (viewModel.LicenseType)
        {
            case "license":
                license = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                // Choosing trial stores the empty key, which replaces any saved license.
                license = LicenseKey.Empty;
                break;
            default:
                return;
        }
        await _licenseWriter.UpdateLicenseAsync(license, cancellationToken).ConfigureAwait(false);
    }
}
