using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Refuses UI requests that no signed-in user makes.
/// </summary>
public class UiRequestAuthorizationFilter(IUserAccessor userAccessor) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        return userAccessor.HasValue ? await next(context).ConfigureAwait(false) : Results.Unauthorized();
    }
}
