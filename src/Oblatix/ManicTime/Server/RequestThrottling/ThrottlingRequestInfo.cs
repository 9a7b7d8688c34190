/*
 * Captures the parts of an HTTP request that throttling rules match on and count by: method, path,
 * request kind, client address and user id. Create builds it from the current context and the user
 * accessor.
 */
using System.Net;
using Oblatix.ManicTime.Server.Controllers.Api;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRequestInfo{
    public ThrottlingRequestInfo(string method, string path, HttpRequestType type, IPAddress remoteIpAddress, int userId){
        Method = method;
        Path = path;
        Type = type;
        RemoteIpAddress = remoteIpAddress;
        UserId = userId;
    }

    public string Method{ get; }
    public string Path{ get; }
    public HttpRequestType Type{ get; }
    public IPAddress RemoteIpAddress{ get; }
    public int UserId{ get; }

    public static ThrottlingRequestInfo Create(HttpContext context, IUserAccessor userAccessor){
        var path = context.Request.Path;
        var type = GetRequestType(context.Request);
        var remoteIpAddress = context.Connection.RemoteIpAddress!;
        // Requests with no user get id 0, so they all share one per-user tally.
        var userId = userAccessor.HasValue ? userAccessor.User.UserId : 0;

        return new ThrottlingRequestInfo(context.Request.Method, path, type, remoteIpAddress, userId);
    }

    private static HttpRequestType GetRequestType(HttpRequest request){
        // API is tested before JavaScript, so a request that matches both is classed as Api.
        if (ApiHelper.IsApiRequest(request)){
            return HttpRequestType.Api;
        }
        if (ApiHelper.IsJavascriptRequest(request)){
            return HttpRequestType.Js;
        }

        return HttpRequestType.Other;
    }
}
