/*
 * Joins a user type and key with a colon: "a" and "b" give "a:b".
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Users;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
