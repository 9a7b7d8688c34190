/*
 * Unit tests for request throttling: a rule's counters for its overall, per-user and per-IP
 * limits, the pending queue counter, copying a rule with filters, the comparer that decides when
 * two filters are equivalent, and building ThrottlingRequestInfo from an HttpContext. The counter
 * tests add and remove requests built by Request, where only the user id and the address vary.
 * They check that CanAdd refuses only what the set limit covers and admits again after Remove.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class ThrottlingTests
{
    /// <summary>
    /// Two different addresses, so requests can share or differ in their IP key.
    /// </summary>
    private static readonly IPAddress Ip1 = IPAddress.Loopback, Ip2 = IPAddress.IPv6Loopback;

    /// <summary>
    /// Method and path are fixed; only the user id and address vary.
    /// </summary>
    private static ThrottlingRequestInfo Request(int userId, IPAddress ip) => new("GET", "/api/x", HttpRequestType.Api, ip, userId);

    /// <summary>
    /// The context supplies method, path and remote address; the user id comes from the
    /// IUserAccessor of the app's current user scope.
    /// </summary>
    private static ThrottlingRequestInfo Create(ServerApp app, string path) => ThrottlingRequestInfo.Create(
        new DefaultHttpContext { Request = { Method = "POST", Path = path }, Connection = { RemoteIpAddress = Ip1 } }, app.Get<IUserAccessor>());

    [Fact]
    public void Counts_AdmitUpToMaximum_RemoveFreesPlace()
    {
        // With the overall maximum at 2, the third request is refused even for another user on
        // another address; the pending counter with room for 1 is full after one Add.
        var count = new ThrottledRuleRequestCount(new ThrottlingRule(true, null, 2, null, null, null));
        var pending = new ThrottledRulePendingCount(1);
        count.Add(Request(1, Ip1));
        Assert.True(count.CanAdd(Request(1, Ip1)));
        count.Add(Request(1, Ip1));
        pending.Add();
        Assert.False(count.CanAdd(Request(2, Ip2)) || pending.CanAdd());
        count.Remove(Request(1, Ip1));
        pending.Remove();
        // One Remove from each counter frees a place again.
        Assert.True(count.CanAdd(Request(2, Ip2)) && pending.CanAdd());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PerUserOrIpLimit_RefusesOnlyThatKey_RemoveFrees(bool perUser)
    {
        // The limit of 2 is set either as the per-user limit or as the per-IP limit.
        var count = new ThrottledRuleRequestCount(new ThrottlingRule(true, null, null, perUser ? 2 : null, perUser ? null : 2, null));
        var first = Request(1, Ip1);
        // sameKey shares the user with first (per user) or the address (per IP), so it counts
        // against the same limit.
        var sameKey = perUser ? Request(1, Ip2) : Request(2, Ip1);
        count.Add(first);
        count.Add(first);
        Assert.False(count.CanAdd(sameKey));
        // A request with a different key is still admitted.
        Assert.True(count.CanAdd(perUser ? Request(2, Ip1) : Request(1, Ip2)));
        count.Remove(first);
        Assert.True(count.CanAdd(sameKey));
        count.Add(first);
        // Adding first back refills the key's two places.
        Assert.False(count.CanAdd(sameKey));
    }

    [Theory]
    [InlineData(null, null, null, null, true)]
    [InlineData(1, null, null, null, false)]
    [InlineData(null, 1, null, null, false)]
    [InlineData(null, null, 1, null, false)]
    [InlineData(null, null, null, 1, false)]
    public void WithFilters_KeepsLimits_HasNoLimitsWithoutAny(int? max, int? perUser, int? perIp, int? queue, bool noLimits)
    {
        var rule = new ThrottlingRule(true, null, max, perUser, perIp, queue);
        ThrottlingRuleFilter[] filters = [ThrottlingRuleFilter.AllRequests];
        var copy = rule.WithFilters(filters);
        // WithFilters returns a copy that holds the given array itself, and the original rule
        // keeps null filters.
        Assert.Same(filters, copy.Filters);
        Assert.Null(rule.Filters);
        // HasNoLimits is true only when all four limits are null.
        Assert.Equal(noLimits, copy.HasNoLimits());
    }

    [Theory]
    [InlineData(HttpRequestType.Api, "get", "/API/X", true)]
    [InlineData(HttpRequestType.Js, "GET", "/api/x", false)]
    [InlineData(HttpRequestType.Api, null, "/api/x", false)]
    [InlineData(HttpRequestType.Api, "GET", "/api/y", false)]
    public void FilterEquivalence_IgnoresCase_HashAgrees(HttpRequestType type, string? method, string path, bool equivalent)
    {
        var comparer = new ThrottlingRuleFilterEquivalentComparer();
        ThrottlingRuleFilter x = new(HttpRequestType.Api, "GET", "/api/x"), y = new(type, method, path);
        // Method and path compare ignoring case; a different request type, a null method or
        // another path is not equivalent.
        Assert.Equal(equivalent, comparer.Equals(x, y));
        // The set ends up with one element only when the comparer's hash agrees with its Equals.
        Assert.Equal(equivalent, new HashSet<ThrottlingRuleFilter>([x, y], comparer).Count == 1);
    }

    [Fact]
    public void Create_TakesSignedInUserAndRequest()
    {
        using var app = new ServerApp();
        // Opens a user context for user 7; Create reads it while the scope is still open.
        using var _ = app.Get<IUserContextScopeFactory>().Create(new UserContext(new ServerUser { UserId = 7 }, AuthorizationToken.NotSet, SettingsScopes.User(7)));
        var info = Create(app, "/api/timelines");
        Assert.Equal(("POST", "/api/timelines", HttpRequestType.Api, Ip1, 7), (info.Method, info.Path, info.Type, info.RemoteIpAddress, info.UserId));
    }

    [Theory]
    [InlineData("/ui-api/license", HttpRequestType.Js)]
    [InlineData("/api/client.js", HttpRequestType.Api)]
    [InlineData("/apix", HttpRequestType.Other)]
    public void Create_ClassifiesPath_AnonymousIsUser0(string path, HttpRequestType type)
    {
        using var app = new ServerApp();
        // No user scope is open here, so the anonymous request reports user id 0.
        var info = Create(app, path);
        // "/ui-api/" counts as Js and "/api/client.js" as Api, judged by the path prefix, while
        // "/apix" is Other.
        Assert.Equal((type, 0), (info.Type, info.UserId));
    }
}
