/*
 * Checks that a user's tag timeline is merged into its owner's server-tag timeline through
 * MyTimelinesControllerService. Each test seeds a fresh ServerApp with timelines.json, runs the
 * merge inside a user-context scope whose token carries the given operations, then reads every
 * stored timeline back through ITimelineService. A successful merge leaves the owner's "st" with
 * the distinct union of tags and removes the source. Refused merges, and merges that time out
 * waiting on a locked "st", must leave the store exactly as it was.
 */
using System.Diagnostics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineMergeTests
{
    // Owner 2 has a server tag timeline; owner 3 has none.
    private const string Timelines = """
        [{"TimelineKey":"src","OwnerId":2,"SchemaName":"Tags","Tags":["a","b","a"]},
         {"TimelineKey":"st","OwnerId":2,"SchemaName":"ServerTags","Tags":["b","c"]},
         {"TimelineKey":"lonely","OwnerId":3,"SchemaName":"Tags","Tags":["x"]}]
        """;

    /// <summary>
    /// Each test gets its own app seeded with the same three timelines, so one test's writes never
    /// reach another.
    /// </summary>
    private static ServerApp NewApp()
    {
        var app = new ServerApp();
        app.WriteFile("timelines.json", Timelines);
        return app;
    }

    /// <summary>
    /// The acting user is always user 1, who owns none of the seeded timelines, so only the granted
    /// operations vary between cases.
    /// </summary>
    private static async Task MergeAsync(ServerApp app, string key, params Operation[] operations)
    {
        var user = new ServerUser { UserId = 1 };
        using (app.Get<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(1))))
            await app.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, CancellationToken.None);
    }

    /// <summary>
    /// Maps timeline key to its tags and blocks on the result, giving a plain snapshot that can be
    /// compared before and after a call.
    /// </summary>
    private static Dictionary<string, string[]> Stored(ServerApp app) =>
        app.Get<ITimelineService>().GetTimelinesAsync(CancellationToken.None).Result.ToDictionary(t => t.TimelineKey, t => t.Tags);

    [Fact]
    public async Task Merge_MovesTagsIntoOwnersServerTagTimelineOnceAndDeletesSource()
    {
        var app = NewApp();
        await MergeAsync(app, "src", Operation.ManageUsers);

        // Asserting after a restart checks what was persisted, not in-memory state: "src" (a, b,
        // a) merged into "st" (b, c) gives a, b, c once, "src" is gone and owner 3's "lonely" is
        // untouched.
        using (app = app.Restart())
        {
            var stored = Stored(app);
            Assert.Equal(["lonely", "st"], stored.Keys.Order());
            Assert.Equal(["a", "b", "c"], stored["st"].Order());
            Assert.Equal(["x"], stored["lonely"]);
        }
    }

    /// <summary>
    /// Cases: an unknown key; owner 3 has no server-tag timeline; "st" would merge into itself;
    /// ReportsViewAll instead of ManageUsers.
    /// </summary>
    [Theory]
    [InlineData("missing", typeof(NotFoundException), Operation.ManageUsers)]
    [InlineData("lonely", typeof(OperationValidationException), Operation.ManageUsers)]
    [InlineData("st", typeof(OperationValidationException), Operation.ManageUsers)]
    [InlineData("src", typeof(UnauthorizedAccessException), Operation.ReportsViewAll)]
    public async Task Merge_IsRefused_StoreUnchanged(string key, Type exception, Operation operation)
    {
        using var app = NewApp();
        var before = Stored(app);

        await Assert.ThrowsAsync(exception, () => MergeAsync(app, key, operation));

        // A strict equivalence of whole snapshots catches partial writes as well as deletions.
        Assert.Equivalent(before, Stored(app), strict: true);
    }

    [Fact]
    public async Task Merge_WaitsForLockedServerTagTimeline_FailsAfterTenSeconds_LockUsableAfterwards()
    {
        using var app = NewApp();
        var before = Stored(app);
        // The lock on "st" stays held until disposed below, so the merge has to wait on it for the
        // whole attempt.
        var held = await app.Get<TimelineLockService>().LockTimelineForUpdateAsync("st", TimeSpan.FromSeconds(1), CancellationToken.None);
        var watch = Stopwatch.StartNew();

        await Assert.ThrowsAsync<TimeoutException>(() => MergeAsync(app, "src", Operation.ManageUsers));

        // The 9.9 to 13 second window expects a wait of about ten seconds and allows for
        // scheduling delay.
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(9.9), TimeSpan.FromSeconds(13));
        Assert.Equivalent(before, Stored(app), strict: true);
        held.Dispose();
        // After the lock is released the same merge succeeds, so the timed-out attempt left
        // nothing locked behind.
        await MergeAsync(app, "src", Operation.ManageUsers);
        Assert.Equal(["a", "b", "c"], Stored(app)["st"].Order());
    }
}
