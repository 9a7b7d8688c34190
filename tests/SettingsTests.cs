/*
 * Exercises the server's settings store and the administrator UI endpoints for screenshot settings
 * and client setup, over HTTP against a ServerApp and directly through GlobalAppSettings snapshots
 * and updaters. State is seeded by writing JSON files into the data folder or by creating local
 * accounts through UserService. It is then read back through the endpoints or through snapshots,
 * sometimes after a restart to show that stored values persist. The expected values record how the
 * endpoints treat disabled screenshots, default paths, OpenIdConnect, deployment files and user
 * lookups.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Server.ClientSettings.Dto.ClientSettingsServerDto;

namespace Server.Tests;

public class SettingsTests
{
    // Without a stored licence only the first account is active; the trial lets more in.
    private const string Trial = "{\"ClientSettings\":{\"Global\":\"{\\\"Licensing\\\":{\\\"License\\\":\\\"[Trial]\\\"}}\"}}";
    private const string Shots = "/ui-api/screenshotsSettings";

    private static async Task<JObject> GetAsync(ServerApp app, string url) =>
        JObject.Parse(await app.CreateAdminClient().GetStringAsync(url));

    private static async Task SaveShotsAsync(ServerApp app, string query) =>
        (await app.CreateAdminClient().PostAsync(Shots + query, null)).EnsureSuccessStatusCode();

    /// <summary>
    /// All three fields are compared as one tuple, so a failure shows enabled, dir and keepDays
    /// together.
    /// </summary>
    private static async Task AssertShotsAsync(ServerApp app, bool enabled, string? dir, int? keepDays)
    {
        var settings = await GetAsync(app, Shots);
        Assert.Equal((enabled, dir, keepDays), ((bool)settings["enabled"]!, (string?)settings["dir"], (int?)settings["keepDays"]));
    }

    // A local account; without a password it stays locked.
    private static async Task<ServerUser> CreateUserAsync(ServerApp app, string username, string? password = null)
    {
        // Creating the account with a lock secret leaves it locked; unlocking must pass that same
        // secret together with the password and fresh token and cookie secrets.
        var (users, tokens) = (app.Get<UserService>(), app.Get<TokenGenerator>());
        var lockSecret = tokens.Generate();
        var user = await users.CreateUserAsync(users.CreateUserSource(username, username, lockSecret: lockSecret), default);
        // With no password, the still-locked account returned by create is handed back unchanged.
        return password == null ? user : (await users.UnlockUserAsync(users.CreateUserSource(username, password: password,
            token: tokens.Generate(), cookieSecret: tokens.Generate(), lockSecret: lockSecret), default))!;
    }

    [Fact]
    public async Task Screenshots_StoredAndShown_AlsoAfterRestart()
    {
        var app = new ServerApp();
        // A new data folder reads as screenshots disabled, with no folder and no day limit.
        await AssertShotsAsync(app, false, null, null);

        await SaveShotsAsync(app, "?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=5");
        await AssertShotsAsync(app, true, "/shots", 5);

        // Expected: a save with screenshots disabled keeps only the flag, so /shots and 5 from the
        // earlier save are still read after the restart.
        await SaveShotsAsync(app, "?screenshotsEnabled=false&path=/other&isPathDefault=true&daysLimitValue=9");
        app = app.Restart();
        await AssertShotsAsync(app, false, "/shots", 5);

        await SaveShotsAsync(app, "?screenshotsEnabled=true&path=/other&isPathDefault=true&daysLimitValue=7");
        // Once screenshots are enabled, isPathDefault=true clears the stored folder to null while
        // the new day limit 7 is taken.
        await AssertShotsAsync(app, true, null, 7);
        app.Dispose();
    }

    [Fact]
    public async Task Screenshots_UnderOpenIdConnect_OnlyEnabled_Unchanged()
    {
        // Global.json already holds Enabled true with a folder and a day limit.
        using var app = new ServerApp("{\"AuthenticationType\":\"OpenIdConnect\",\"Screenshots\":{\"Enabled\":true,\"Dir\":\"/d\",\"KeepDays\":3}}");
        await SaveShotsAsync(app, "?screenshotsEnabled=false&path=/x&isPathDefault=false");
        // Under OpenIdConnect the post leaves Enabled at true, and the folder and day limit read
        // as null although the file holds /d and 3.
        await AssertShotsAsync(app, true, null, null);
    }

    [Fact]
    public async Task WithoutDeleteOrDownload_Forbidden()
    {
        // The trial lets a second account sign in; it holds no role, so every screenshot and setup
        // call below must answer 403.
        using var app = new ServerApp(Trial);
        await CreateUserAsync(app, "plain@x.com", "Plain-1");
        var client = app.CreateClient("plain@x.com", "Plain-1");

        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(Shots)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(Shots + "?screenshotsEnabled=true", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup/checkUser?clientUsername=plain@x.com")).StatusCode);
    }

    [Fact]
    public async Task Setup_GivesDeploymentContent()
    {
        using var app = new ServerApp();
        var empty = await GetAsync(app, "/ui-api/setup");
        // Without deployment.json the setup content has a null server and provideClientViolation
        // true.
        Assert.Equal((true, JTokenType.Null), ((bool)empty["provideClientViolation"]!, empty["server"]!.Type));

        // Written after the app started, so the next read must pick the file up from disk.
        app.WriteFile("deployment.json", "{\"Server\":{\"Url\":\"https://t.example\",\"Domain\":\"d\"},\"Tracker\":1,\"ProvideClientViolation\":false}");
        var content = await GetAsync(app, "/ui-api/setup");
        // provideClientViolation still reads true although the file says false.
        Assert.Equal(("https://t.example", true), ((string?)content["server"]!["url"], (bool)content["provideClientViolation"]!));
        // The server's Url comes back as "url", while Domain and Tracker keep the casing they had
        // in the file.
        Assert.Equal(("d", 1), ((string?)content["server"]!["Domain"], (int)content["Tracker"]!));
    }

    [Theory]
    [InlineData(null, "http://localhost")]
    [InlineData("{\"Server\":{\"Url\":\"https://t.example\"}}", "https://t.example")]
    public async Task SetupPost_GivesTrackerSettingsFile(string? deployment, string serverUrl)
    {
        using var app = new ServerApp();
        if (deployment != null)
            app.WriteFile("deployment.json", deployment);

        var response = (await app.CreateAdminClient().PostAsync("/ui-api/setup", null)).EnsureSuccessStatusCode();
        // Line endings are normalised so the indentation check below holds on every platform.
        var text = (await response.Content.ReadAsStringAsync()).Replace("\r\n", "\n");

        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        var disposition = response.Content.Headers.ContentDisposition!;
        // Sent as a download whose file name ends with TrackerSettings.json.
        Assert.Equal(("attachment", true), (disposition.DispositionType, disposition.FileName!.EndsWith("TrackerSettings.json")));
        // Checks two-space indentation, and that server and url are written in lower case.
        Assert.Contains("\n  \"server\": {\n    \"url\": ", text);
        Assert.DoesNotContain("password", text);
        var json = JObject.Parse(text);
        // The generated file carries "_override": "forbid" next to the server URL.
        Assert.Equal((serverUrl, "forbid"), ((string?)json["server"]!["url"], (string?)json["_override"]));
    }

    /// <summary>
    /// The endpoint answers with a bare integer, which is cast to the enum; the client password
    /// sent is always "p".
    /// </summary>
    private static async Task<ClientValidStatus> CheckUserAsync(ServerApp app, string name, bool updatePassword = true) =>
        (ClientValidStatus)int.Parse(await app.CreateAdminClient().GetStringAsync(
            $"/ui-api/setup/checkUser?clientUsername={Uri.EscapeDataString(name)}&clientPassword=p&updateClientPassword={updatePassword}"));

    [Fact]
    public async Task CheckUser_UnderLocalAccounts()
    {
        using var app = new ServerApp("{\"AuthenticationType\":\"ManicTime\"}");
        await CreateUserAsync(app, "locked@x.com");
        await CreateUserAsync(app, "open@x.com", "Open-pass-1");

        Assert.Equal((ClientValidStatus.Valid, ClientValidStatus.Locked), (await CheckUserAsync(app, "Open@X.com"), await CheckUserAsync(app, "locked@x.com")));
        // An unknown name and an empty name both read Invalid.
        Assert.Equal((ClientValidStatus.Invalid, ClientValidStatus.Invalid), (await CheckUserAsync(app, "nobody@x.com"), await CheckUserAsync(app, "")));
    }

    [Theory]
    [InlineData("nomachine", true)]
    [InlineData("machine\\user", true)]
    [InlineData("machine\\user", false)]
    public async Task CheckUser_UnderWindows_InvalidHere(string name, bool updatePassword)
    {
        using var app = new ServerApp("{\"AuthenticationType\":\"Windows\"}");
        // Under Windows authentication every name here reads Invalid, with or without a machine
        // prefix and whatever the password-update flag is.
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(app, name, updatePassword));
    }

    [Fact]
    public void NeverStored_ReadsAsDefaults()
    {
        using var app = new ServerApp();
        var snapshot = app.Get<GlobalAppSettings>().GetSnapshot();

        // Absent keys read as their type defaults, as with "Missing" reading 0.
        Assert.Equal((null, false, 0), (snapshot.AuthenticationType(), snapshot.MultitenancyEnabled(), snapshot.Get<int>("Missing")));
        Assert.Equal(new(false, null, null, null, false), snapshot.GetScreenshotsSettings());
        Assert.Equal((null, null), (snapshot.GetClientSettings().DeserializeGlobal(), snapshot.GetDeploymentContent().Server));
        // Concat<object> joins the two differently typed sequences so one assertion proves both
        // are empty.
        Assert.Empty(snapshot.GetWorkTimeCustomWorkTime().Concat<object>(snapshot.GetAllRootKeys()));
    }

    [Fact]
    public async Task Updater_ChangesNothingUntilCommitted()
    {
        using var app = new ServerApp();
        var settings = app.Get<GlobalAppSettings>();

        // The updater is disposed without CommitAsync, so the enabled flag set here must not reach
        // the store.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
            updater.SetScreenshotsEnabled(true);
        // This snapshot is taken before the commit below and must keep showing false afterwards,
        // so a snapshot does not follow later commits.
        var before = settings.GetSnapshot();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            updater.SetScreenshotsEnabled(true);
            await updater.CommitAsync(default);
        }
        Assert.Equal((false, true), (before.GetScreenshotsSettings().Enabled, settings.GetSnapshot().GetScreenshotsSettings().Enabled));
    }

    [Fact]
    public async Task InUserContext_UserScopeOverridesGlobal()
    {
        // Global values: A is 1 and B is 3.
        using var app = new ServerApp("{\"A\":1,\"B\":3}");
        var user = await CreateUserAsync(app, "scoped@x.com");
        // User-scoped settings live in settings/User-{id}.json and here override only A.
        app.WriteFile($"settings/User-{user.UserId}.json", "{\"A\":2}");
        var settings = app.Get<GlobalAppSettings>();

        using (app.Get<IUserContextScopeFactory>().Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {
            // Inside the user scope A comes from the user file (2) while B falls through to the
            // global value (3).
            Assert.Equal((2, 3), (settings.GetSnapshot().Get<int>("A"), settings.GetSnapshot().Get<int>("B")));
            // GetSnapshotForGlobalScope ignores the user scope.
            Assert.Equal(1, settings.GetSnapshotForGlobalScope().Get<int>("A"));
        }
        // Once the scope is disposed, GetSnapshot reads global values again.
        Assert.Equal(1, settings.GetSnapshot().Get<int>("A"));
    }
}
