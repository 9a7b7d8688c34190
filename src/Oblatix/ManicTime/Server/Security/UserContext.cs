using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Who the current work runs for: the user, their operations and their settings scopes.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, IReadOnlyList<SettingsScope> SettingsScopes);

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

/// <summary>
/// Holds the user context for the asynchronous flow that opened it, until its scope is disposed.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private readonly AsyncLocal<UserContext?> _current = new();

    public UserContext? Current => _current.Value;

    public bool HasValue => _current.Value != null;

    public ServerUser User => _current.Value?.User!;

    public AuthorizationToken Token => _current.Value?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = _current.Value;
        _current.Value = userContext;
        return new ActionDisposable(() => _current.Value = previous);
    }
}
