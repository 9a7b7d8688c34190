/*
 * Extension methods that wire UI requests into the app: one adds the UI authentication middleware,
 * the other maps remote requests under "ui-api/requests" behind an authorization filter.
 */
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Ipc;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
	public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
	{
		return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
	}

	public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
	{
		return endpoints.MapRemoteRequests("ui-api/requests").AddEndpointFilter<UiRequestAuthorizationFilter>();
	}
}
