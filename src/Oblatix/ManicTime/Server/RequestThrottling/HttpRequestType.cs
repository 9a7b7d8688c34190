/*
 * Three kinds of HTTP request: Api, Js and every other request.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling;

public enum HttpRequestType
{
    Api,
    Js,
    Other
}
