using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    /// <summary>
    /// Requests to the api and ui-api routes.
    /// </summary>
    public static bool IsApiRequest(HttpRequest request)
    {
        return request.Path.StartsWithSegments("/api") || request.Path.StartsWithSegments("/ui-api");
    }

    public static bool IsJavascriptRequest(HttpRequest request)
    {
        return request.Path.Value?.EndsWith(".js", StringComparison.OrdinalIgnoreCase) == true;
    }
}
