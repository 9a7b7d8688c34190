using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// Answers remote requests of one type, named by the request's "type".
/// </summary>
public interface IRemoteRequestHandler
{
    string RequestType { get; }

    Task<object?> HandleAsync(JsonElement request, CancellationToken cancellationToken);
}

public static class RemoteRequestsEndpointExtensions
{
    /// <summary>
    /// POST on the pattern hands the request to the handler of its type; a type with no handler
    /// answers 404.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern)
    {
        return endpoints.MapPost(pattern, async (HttpContext context, [FromServices] IEnumerable<IRemoteRequestHandler> handlers) =>
        {
            var request = await context.Request.ReadFromJsonAsync<JsonElement>(context.RequestAborted).ConfigureAwait(false);
            var type = request.ValueKind == JsonValueKind.Object && request.TryGetProperty("type", out var value) ? value.GetString() : null;
            var handler = handlers.FirstOrDefault(h => h.RequestType == type);
            return handler == null ? Results.NotFound() : Results.Ok(await handler.HandleAsync(request, context.RequestAborted).ConfigureAwait(false));
        });
    }
}
