/*
 * Authenticates UI requests from an HTTP Basic header. The middleware finds the local account by
 * its lower-cased user name and checks the password. It then sets a claims principal and opens a
 * user context carrying the operations of the user's roles for the rest of the pipeline. A request
 * without valid credentials passes on with neither, and UiRequestAuthenticationHandler later turns
 * the principal into the scheme's result.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Signs a request in with the Basic credentials of a local account that is neither locked,
/// archived nor deleted, and runs the rest of the request in that user's context.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher,
        ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
    {
        var user = await FindUserAsync(context.Request, userDatabase, passwordHasher, context.RequestAborted).ConfigureAwait(false);
        // Not refused here; UiRequestAuthorizationFilter answers 401 on the endpoints where it is
        // applied.
        if (user == null)
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // The token holds the distinct operations of the user's own roles and of every default
        // role.
        var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsForUserAsync(user.UserId, context.RequestAborted).ConfigureAwait(false));
        // A non-empty authentication type makes IsAuthenticated true, which is what the handler
        // checks.
        context.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], "Basic"));
        // Disposing the scope restores the previous context once next has finished.
        using (userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
        {
            await next(context).ConfigureAwait(false);
        }
    }

    private static async Task<ServerUser?> FindUserAsync(HttpRequest request, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
            || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            return null;

        string[] credentials;
        try
        {
            // Splits at the first colon only, so "ann:a:b" gives user ann and password "a:b"; bad
            // Base64 is caught below and gives null.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
        }
        catch (FormatException)
        {
            return null;
        }
        if (credentials.Length != 2)
            return null;

        // SingleOrDefault throws if more than one account matches.
        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLowerInvariant()), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();
        // Locked, archived and hashless accounts fail before any password check.
        return user is { LockSecret: null, Archived: false, PasswordHash: not null } && passwordHasher.VerifyPassword(user.PasswordHash, credentials[1])
            ? user
            : null;
    }
}

/// <summary>
/// The authentication scheme of the signed-in requests: it takes the user that the middleware
/// signed in, and answers 401 or 403 for the authorization.
/// </summary>
public class UiRequestAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Ui";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // NoResult rather than Fail, so an anonymous request fails only where authorization
        // requires a user.
        return Task.FromResult(Context.User.Identity?.IsAuthenticated == true
            ? AuthenticateResult.Success(new AuthenticationTicket(Context.User, Scheme.Name))
            : AuthenticateResult.NoResult());
    }
}
