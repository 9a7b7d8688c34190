/*
 * Backs the admin setup page at ui-api/setup. Every action requires an authenticated caller whose
 * token passes the Operation.Download check. GET returns the stored deployment content. POST
 * returns that content as an attachment named ManicTimeTrackerSettings.json, first filling in a
 * missing server block and URL and setting _override to "forbid". CheckUser tests the credentials
 * the client will use. With ManicTime authentication it looks the user up in the user database.
 * Otherwise it checks a Windows machine or domain account through
 * System.DirectoryServices.AccountManagement.
 */
using Autofac;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.ClientApi.Dto;
using Oblatix.ManicTime.Server.Controllers.ClientApi.Dto.Configuration;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using static Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsServerDto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        readonly GlobalAppSettings _globalAppSettings;
        readonly IUserDatabase _userDatabase;

        readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet("")]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Download);
            var result = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // The flag is set to true on the returned object before it is sent.
            result.ProvideClientViolation = true;
            return result;
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Download);
            if (String.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var appSettings = _globalAppSettings.GetSnapshot();
            if (appSettings.AuthenticationType() == "ManicTime")
            {
                // The key is lower-cased, so "Alice" and "alice" find the same ManicTime user.
                var usersMtAuth = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (!usersMtAuth.Any())
                    return ClientValidStatus.Invalid;

                // A match counts as unlocked when LockSecret is null. If no match is unlocked, the
                // result is Locked. If two or more are unlocked, SingleOrDefault throws, and
                // because this code is outside the try block, the exception propagates.
                var serverUser = usersMtAuth.Where(x => x.LockSecret == null).SingleOrDefault();
                return serverUser != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
            }

            try
            {
                // client sends format "machineName"/"username" so split it
                var credentialsUsernameName = clientUsername.Split('\\');
                // "PC01\\alice" splits into ["PC01", "alice"]. A bare "alice" (one part) or
                // "a\\b\\c" (three parts) returns Invalid.
                if (credentialsUsernameName.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the client password is not being updated, the posted password is ignored.
                // The stored Server.Password from the deployment content is used instead, and may
                // be null.
                if (!updateClientPassword)
                {
                    var deployFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    deployFileDto.ProvideClientViolation = false;
                    clientPassword = deployFileDto?.Server?.Password;
                }

                return CheckWindowsUser(credentialsUsernameName[0], credentialsUsernameName[1], clientPassword)
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                // This catch turns failures in the Windows branch into Invalid after logging them.
                // The ManicTime branch is outside the try, so it is not covered.
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }


        [Authorize]
        [HttpPost("")]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Download);
            // The content type and the attachment header are set before Json builds the result.
            Response.ContentType = MediaTypes.ApplicationJson;

            Response.Headers.Append(
                HeaderNames.ContentDisposition,
                "attachment; filename=ManicTimeTrackerSettings.json");
            
            var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
            // A missing deployment file or server block is replaced with empty objects, so the
            // export always contains a server section.
            var result = appSettingsSnapshot.GetDeploymentContent();
            if (result == null)
                result = new DeploymentFileDto();

            var server = result.Server;
            if(server == null)
                server = result.Server = new ClientSettingsServerDto();

            // override default or empty fields set by client
            if(server.Url == null)
                server.Url = $"{Request.Scheme}://{Request.Host}";

            // override any possible permissions set in deployment.json and forbid settings to be changed in client app
            result._override = "forbid";

            // The output is indented, omits null properties and uses camelCase names.
            return Json(result, new JsonSerializerSettings()
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        [SupportedOSPlatform("windows")]
        bool CheckWindowsUser(string machineName, string username, string password)
        {
            // A name equal to the local machine name, compared case-insensitively, validates
            // against the local account store. Any other name is treated as a domain name.
            ContextType contextType = machineName.EqualsIgnoringCase(Environment.MachineName)
                ? ContextType.Machine
                : ContextType.Domain;

            try
            {
                using (var pc = new PrincipalContext(contextType, machineName))
                    return pc.ValidateCredentials(username, password);
            }
            catch (Exception e)
            {
                // Failures such as an unreachable domain are logged, and the method returns false,
                // so CheckUser reports Invalid.
                _logger.LogError(e, "Error checking Windows user {user}", username);
                return false;
            }
        }

        


    }
}
