using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    /// <summary>
    /// Requests of the clients' api routes.
    /// </summary>
    public static bool IsApiRequest(HttpRequest request) => request.Path.StartsWithSegments("/api");

    /// <summary>
    /// Requests that the web site's scripts make to the ui-api routes.
    /// </summary>
    public static bool IsJavascriptRequest(HttpRequest request) => request.Path.StartsWithSegments("/ui-api");
}
