/*
 * Checks that a request without credentials to the licence endpoint is refused with 401.
 */
using System.Net;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task UnauthenticatedLicenseRequestIsRefused()
    {
        using var app = new ServerApp();

        var response = await app.CreateClient().GetAsync("/ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
