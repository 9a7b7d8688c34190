/*
 * Serves the admin UI's screenshot settings over GET and POST at ui-api/screenshotsSettings. Both
 * actions require an authenticated caller whose token passes the Operation.Delete check. Both
 * actions change behaviour when the authentication type is "OpenIdConnect". In that case GET
 * returns only the enabled flag, and POST stores nothing. Otherwise, saves go through an updater
 * for the global scope, which must be committed before the change is stored.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{    
    [Route("ui-api/screenshotsSettings")]            
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet("")]        
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            // Reads a fresh snapshot for each request, so the response reflects the settings as
            // they are now.
            var appSettings = _globalAppSettings.GetSnapshot();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Delete);
            var screenshotsSettings = appSettings.GetScreenshotsSettings();
            // Under OpenID Connect only Enabled is filled in, so Dir and KeepDays come back as
            // null.
            if (appSettings.AuthenticationType() == "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = screenshotsSettings.Enabled
                };
            }

            return new ScreenshotsSettingsViewModel
            {   
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir
            };            
        }

        [HttpPost("")]                
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Delete);
            // The auth type is checked on the injected snapshot, whereas GET calls GetSnapshot on
            // the global settings.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                // Enabling replaces the whole screenshot settings object. Disabling only flips the
                // flag, so the stored path and day limit survive a later re-enable.
                if (screenshotsEnabled)
                {
                    // CancellationToken.None means the update and commit are not tied to the
                    // request's cancellation. Disposing the updater happens after the commit.
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // A null path is stored when isPathDefault is true, whatever path was posted.
                    // daysLimitValue is passed through as given, including null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path,null,
                        daysLimitValue,true));
                    await updater.CommitAsync(CancellationToken.None);
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
        }
    }
}
