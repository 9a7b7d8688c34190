/*
 * Checks which users VisibleUsersChecker lets the current user see, using five users and two teams
 * seeded per test. AssertVisible opens a user-context scope with the given id and operations, asks
 * for all users when ids is null or only the listed ones, and compares the sorted ids. The tests
 * expect a holder of ReportsViewAll in the token to see every requested user, and any other user
 * to see themselves plus members of teams where their membership grants ReportsViewAll. With
 * multitenancy enabled only the current user is visible.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class VisibleUsersTests
{
    private const string Users = """
        [{"UserId":1,"Username":"u1"},{"UserId":2,"Username":"u2"},{"UserId":3,"Username":"u3"},
         {"UserId":4,"Username":"u4"},{"UserId":5,"Username":"u5"}]
        """;

    // User 2 holds ReportsViewAll over team 1 only; in team 2 nobody holds it.
    private const string Teams = """
        [{"TeamId":1,"Name":"t1","Members":[{"UserId":2,"Operations":["ReportsViewAll"]},{"UserId":3,"Operations":[]}]},
         {"TeamId":2,"Name":"t2","Members":[{"UserId":2,"Operations":["ManageUsers"]},{"UserId":4,"Operations":[]}]}]
        """;

    private static ServerApp NewApp(string? globalSettings = null)
    {
        var app = new ServerApp(globalSettings);
        app.WriteFile("users.json", Users);
        app.WriteFile("teams.json", Teams);
        return app;
    }

    private static async Task AssertVisible(ServerApp app, int[] expected, int userId, int[]? ids, params Operation[] operations)
    {
        var user = new ServerUser { UserId = userId, Username = "context" };
        using (app.Get<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(userId))))
            Assert.Equal(expected, (await app.Get<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids)).Select(u => u.UserId).Order());
    }

    [Fact]
    public async Task TeamMember_SeesSelfAndMembersOfTeamsWhereTheyHoldReportsViewAll()
    {
        using var app = NewApp();

        // User 2 sees team 1's members; ManageUsers in team 2 does not add user 4, and asking for
        // 3, 4 and 5 leaves only 3.
        await AssertVisible(app, [2, 3], 2, null);
        await AssertVisible(app, [3], 2, [3, 4, 5]);
        await AssertVisible(app, [4], 4, null);
    }

    [Fact]
    public async Task ReportsViewAllHolder_SeesEveryone()
    {
        using var app = NewApp();

        await AssertVisible(app, [1, 2, 3, 4, 5], 4, null, Operation.ReportsViewAll);
        await AssertVisible(app, [1, 5], 4, [1, 5], Operation.ReportsViewAll);
    }

    [Fact]
    public async Task EmptyListAndOnlyOneself_ReadNoStore()
    {
        using var app = NewApp();
        // The checker is resolved before users.json is corrupted, so any later read of the store
        // would fail.
        app.Get<VisibleUsersChecker>();
        app.WriteFile("users.json", "not json");

        // An empty request returns nothing, and a request for just oneself returns that id even
        // though user 9 is not stored.
        await AssertVisible(app, [], 2, [], Operation.ReportsViewAll);
        await AssertVisible(app, [9], 9, [9]);
    }

    [Fact]
    public async Task Multitenancy_OnlyCurrentUserVisible()
    {
        using var app = NewApp("""{"MultitenancyEnabled": true}""");

        await AssertVisible(app, [2], 2, null, Operation.ReportsViewAll);
        // Under multitenancy, asking for other users returns nothing, even with ReportsViewAll.
        await AssertVisible(app, [], 2, [1, 3], Operation.ReportsViewAll);
    }
}
