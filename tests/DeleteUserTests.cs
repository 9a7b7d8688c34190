using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class DeleteUserTests
{
    private const int A = 2, B = 3;

    /// <summary>
    /// Users A and B share a role, a team, an annual leave (id 1) and a work-time setting, and each
    /// has their own annual leave, work-time setting, leave, notification, timeline, screenshots,
    /// user settings, leave type, tag combination list and assignment overrides (tenant records
    /// carry their tenant's user id under multitenancy). Without A it writes what must be left once
    /// A is deleted: the shared annual leave and work-time setting go whole, as the code deletes them.
    /// </summary>
    private static void Seed(ServerApp app, bool withA, bool aDeleted = false, bool multitenancy = false)
    {
        int[] ids = withA ? [A, B] : [B];
        string Each(string item) => string.Join(",", ids.Select(i => item.Replace("#", $"{i}").Replace("@", multitenancy ? $"{i}" : "null")));
        string shared(string item) => withA ? item + "," : "";
        // Without multitenancy the tenant records belong to no user.
        string Tenants(string item) => multitenancy ? Each(item) : item.Replace("#", "1").Replace("@", "null");

        app.WriteFile("users.json", JsonSerializer.Serialize(ids.Select(i =>
            new ServerUser { UserId = i, UserKey = $"u{i}", Username = $"u{i}", Deleted = i == A && aDeleted })));
        app.WriteFile("roles.json", $$"""[{"Id":"r","Name":"R","Users":[{{string.Join(",", ids)}}],"IsDefault":false,"Operations":["Delete"]}]""");
        app.WriteFile("teams.json", $$"""[{"TeamId":1,"Name":"T","Members":[{{Each("""{"UserId":#,"Operations":[]}""")}}]}]""");
        app.WriteFile("annualleaves.json", $$"""[{{shared("""{"Id":1,"Users":[{"UserId":2},{"UserId":3}]}""")}}{{Each("""{"Id":#,"Users":[{"UserId":#}]}""")}}]""");
        app.WriteFile("leaves.json", $"[{Each("""{"Id":#,"UserId":#,"Days":1}""")}]");
        app.WriteFile("notifications.json", $"[{Each("""{"Id":#,"UserId":#}""")}]");
        app.WriteFile("timelines.json", $"[{Each("""{"TimelineKey":"t#","OwnerId":#,"SchemaName":"s","Tags":[]}""")}]");
        app.WriteFile("leavetypes.json", $"[{Tenants("""{"Id":#,"TenantId":@}""")}]");
        app.WriteFile("tagcombinationlists.json", $"[{Tenants("""{"Id":#,"TenantId":@}""")}]");
        app.WriteFile("assignments.json", $$"""[{{Tenants("""{"$type":"entity","TenantId":@}""")}},{{Each("""{"$type":"user","TenantId":@,"UserId":#}""")}}]""");
        app.WriteFile("settings/Global.json",
            $$"""{"MultitenancyEnabled":{{(multitenancy ? "true" : "false")}},"WorkTimeCustomWorkTime":[{{shared("""{"UserIds":[2,3]}""")}}{{Each("""{"UserIds":[#]}""")}}]}""");
        foreach (var i in ids)
        {
            app.WriteFile($"settings/User-{i}.json", """{"Theme":"dark","EmailReport":{"Sent":1}}""");
            app.WriteFile($"screenshots/{i}/s.png", "png");
        }
    }

    /// <summary>
    /// The data folder holds just what Seed writes with these values; an empty settings document or
    /// store counts as a missing one.
    /// </summary>
    private static void AssertLeft(ServerApp app, bool withA = false, bool aDeleted = false, bool multitenancy = false)
    {
        using var expected = new ServerApp();
        Seed(expected, withA, aDeleted, multitenancy);
        var want = Files(expected.DataDir);
        var have = Files(app.DataDir);
        Assert.Equal(want.Keys.Order(), have.Keys.Order());
        foreach (var (name, text) in want)
            Assert.True(name.EndsWith(".json") ? JsonNode.DeepEquals(JsonNode.Parse(text), JsonNode.Parse(have[name])) : text == have[name],
                $"{name}: {have[name]}");
    }

    private static Dictionary<string, string> Files(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => (Name: Path.GetRelativePath(dir, f).Replace('\\', '/'), Text: File.ReadAllText(f)))
            .Where(f => !f.Name.StartsWith("https-keydir/") && f.Text is not ("{}" or "[]"))
            .ToDictionary(f => f.Name, f => f.Text);

    [Fact]
    public async Task DeleteAsync_RemovesEverythingOfTheUser_KeepsTheOther_SecondCallDoesNothing()
    {
        var app = new ServerApp();
        Seed(app, withA: true);

        await app.Get<UserService>().DeleteAsync(A, CancellationToken.None);
        await app.Get<UserService>().DeleteAsync(A, CancellationToken.None);

        using var restarted = app.Restart();
        AssertLeft(restarted);
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferencesAsync_RemovesEverythingOfUsersMarkedDeleted_KeepsTheOthers()
    {
        var app = new ServerApp();
        Seed(app, withA: true, aDeleted: true);

        await app.Get<UserService>().RemoveAllDeletedUserReferencesAsync(CancellationToken.None);

        using var restarted = app.Restart();
        AssertLeft(restarted);
    }

    [Fact]
    public async Task DeleteAsync_UserAlreadyMarkedDeleted_ChangesNothing()
    {
        var app = new ServerApp();
        Seed(app, withA: true, aDeleted: true);

        await app.Get<UserService>().DeleteAsync(A, CancellationToken.None);

        using var restarted = app.Restart();
        AssertLeft(restarted, withA: true, aDeleted: true);
    }

    [Fact]
    public async Task DeleteAsync_WithMultitenancy_RemovesTheTenantsRecords_KeepsTheOtherTenants()
    {
        var app = new ServerApp();
        Seed(app, withA: true, multitenancy: true);

        await app.Get<UserService>().DeleteAsync(A, CancellationToken.None);

        using var restarted = app.Restart();
        AssertLeft(restarted, multitenancy: true);
    }
}
