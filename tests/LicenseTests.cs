/*
 * Integration tests for the licence endpoint and the user-count limit. They run against a
 * ServerApp that has a data folder, with clients signed in either as the administrator or as a
 * plain user. The licence is stored as a JSON string inside ClientSettings.Global; Stored builds
 * that shape and StoredLicence reads it back through GlobalAppSettings. A readable key ends in
 * NotSupportedException, which the client sees as a 500 naming it, so the tests assert on that
 * point, on the trial marker, on unreadable text and on permission checks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicenseTests
{
    private const string Url = "/ui-api/license";

    /// <summary>
    /// The licence is serialized twice: the Global settings are themselves a JSON string inside
    /// ClientSettings, so the licence sits escaped within it.
    /// </summary>
    private static string Stored(string licence) => JsonSerializer.Serialize(new
    {
        ClientSettings = new { Global = JsonSerializer.Serialize(new { Licensing = new { License = licence } }) }
    });

    /// <summary>
    /// Null when the Global settings or their Licensing section are absent, through the ?. chain.
    /// </summary>
    private static string StoredLicence(ServerApp app) =>
        app.Get<GlobalAppSettings>().GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal()?.Licensing?.License;

    private static string GlobalFile(ServerApp app)
    {
        var path = Path.Combine(app.DataDir, "settings/Global.json");
        // Null when the file was never written, so a before-and-after comparison also works
        // without one.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// A signed-in local account in no role, so without ReadLicenseInfo; active only below the
    /// user-count limit, e.g. with the trial.
    /// </summary>
    private static async Task<HttpClient> PlainUserClient(ServerApp app)
    {
        var users = app.Get<UserService>();
        // The account is created locked with Lock-1, then unlocked with the same secret and a
        // password, so the client below can sign in.
        await users.CreateUserAsync(users.CreateUserSource("user@example.com", lockSecret: "Lock-1"), default);
        await users.UnlockUserAsync(users.CreateUserSource("user@example.com", password: "User-pass-1", token: "t", cookieSecret: "c", lockSecret: "Lock-1"), default);
        return app.CreateClient("user@example.com", "User-pass-1");
    }

    [Fact]
    public async Task Get_NoContentWithoutLicence_TrialOnceStored()
    {
        using var app = new ServerApp();
        var client = app.CreateAdminClient();

        // With nothing stored the endpoint answers 204. The trial marker written straight into the
        // data folder is picked up by the next request, without a restart.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(Url)).StatusCode);

        app.WriteFile("settings/Global.json", Stored("[Trial]"));
        var view = await client.GetFromJsonAsync<JsonElement>(Url);

        Assert.Equal("trial", view.GetProperty("licenseType").GetString());
    }

    [Fact]
    public async Task PostTrial_StoresTrialMarker_KeptAcrossRestart()
    {
        var app = new ServerApp();
        (await app.CreateAdminClient().PostAsJsonAsync(Url, new { licenseType = "trial" })).EnsureSuccessStatusCode();

        // The assertions run on the restarted app, so the marker must be read back from storage.
        app = app.Restart();
        using (app)
        {
            Assert.Equal("[Trial]", StoredLicence(app));
            var view = await app.CreateAdminClient().GetFromJsonAsync<JsonElement>(Url);
            Assert.Equal("trial", view.GetProperty("licenseType").GetString());
        }
    }

    [Fact]
    public async Task Check_StopsAtHiddenTables_UserWithoutReadLicenseInfoGetsNull()
    {
        using var app = new ServerApp(Stored("[Trial]"));

        var response = await app.CreateAdminClient().GetAsync(Url + "/check?licenseName=Name&licenseKey=KEY-1");
        // The administrator's check of a readable key ends in a 500 whose body names
        // NotSupportedException.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains(nameof(NotSupportedException), await response.Content.ReadAsStringAsync());

        var user = await PlainUserClient(app);
        var result = await user.GetFromJsonAsync<JsonElement>(Url + "/check?licenseName=Name&licenseKey=KEY-1");
        // The user without ReadLicenseInfo gets a body with every field null, instead of the
        // administrator's 500.
        Assert.Equal(JsonValueKind.Null, result.GetProperty("errorMessage").ValueKind);
        Assert.Equal(JsonValueKind.Null, result.GetProperty("freeUpgradeExpirationDate").ValueKind);
        Assert.Equal(JsonValueKind.Null, result.GetProperty("quantity").ValueKind);
    }

    /// <summary>
    /// The first administrator is the first account; with no licence it is active and the next
    /// accounts are archived, while the trial sets no seat figure.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("[Trial]", false)]
    public async Task UserCountLimit_NoLicenceArchivesAfterFirst_TrialKeepsActive(string licence, bool archived)
    {
        using var app = new ServerApp(licence == null ? null : Stored(licence));
        var users = app.Get<UserService>();

        // The administrator comes from ServerApp's first-administrator setup, so it is the first
        // account and stays active.
        var admin = await users.GetAsync(users.CreateUserSource(ServerApp.AdminUsername), default);
        // With no licence the second and third accounts are created archived; with the trial
        // marker they stay active.
        var second = await users.CreateUserAsync(users.CreateUserSource("second@example.com", lockSecret: "Lock-2"), default);
        var third = await users.CreateUserAsync(users.CreateUserSource("third@example.com", lockSecret: "Lock-3"), default);

        Assert.False(admin.Archived);
        Assert.Equal(archived, second.Archived);
        Assert.Equal(archived, third.Archived);
    }

    [Theory]
    [InlineData("[Trial]")]
    [InlineData("ABC - www - XYZ")]
    public void LicenseKey_ParseAndToKeyString_RoundTrip(string text)
    {
        var key = LicenseKey.Parse(text);

        // ToKeyString writes back exactly the parsed text, and parsing that again gives an equal
        // key.
        Assert.Equal(text, key.ToKeyString());
        Assert.Equal(key, LicenseKey.Parse(key.ToKeyString()));
    }

    [Theory]
    [InlineData("ABC", null)]
    [InlineData("", "XYZ")]
    public void LicenseKey_WithoutBothParts_WritesNoLicence(string key, string signature)
    {
        // Covers a key without a signature and a signature with an empty key. Both write text that
        // Parse reads as null.
        Assert.Null(LicenseKey.Parse(LicenseKey.Create(key, signature).ToKeyString()));
    }

    /// <summary>
    /// Stored text that Parse cannot read is refused by LicenseValidator; a readable key passes it
    /// and stops at the hidden tables, so no stored key passes the check.
    /// </summary>
    [Theory]
    [InlineData("garbage", nameof(InvalidOperationException))]
    [InlineData("ABC - www - ", nameof(InvalidOperationException))]
    [InlineData(" - www - XYZ", nameof(InvalidOperationException))]
    [InlineData("[trial]", nameof(InvalidOperationException))]
    [InlineData("ABC - www - XYZ", nameof(NotSupportedException))]
    public async Task StoredLicence_UnreadableRefused_KeyStopsAtHiddenTables(string licence, string refusal)
    {
        using var app = new ServerApp();
        var client = app.CreateAdminClient();
        app.WriteFile("settings/Global.json", Stored(licence));

        var response = await client.GetAsync(Url);

        // Text Parse cannot read fails with InvalidOperationException, including lower-case
        // [trial] and a key missing either part. The well-formed key fails with
        // NotSupportedException. Both reach the client as 500.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains(refusal, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A refused licence and any other licence type leave the stored setting as it was.
    /// </summary>
    [Theory]
    [InlineData("license", "[Trial]", HttpStatusCode.InternalServerError, nameof(NotSupportedException))]
    [InlineData("other", null, HttpStatusCode.OK, "")]
    public async Task Post_RefusedOrOtherType_LeavesStoredSetting(string licenseType, string stored, HttpStatusCode status, string refusal)
    {
        using var app = new ServerApp(stored == null ? null : Stored(stored));
        // The raw file is kept so the test can check the file is not rewritten at all, not only
        // that the licence value is unchanged.
        var before = GlobalFile(app);

        // Type license with a key is refused with NotSupportedException and a 500. Any other type
        // answers 200 and stores nothing.
        var response = await app.CreateAdminClient().PostAsJsonAsync(Url, new { licenseType, licenseName = "Name", licenseKey = "KEY-1" });

        Assert.Equal(status, response.StatusCode);
        Assert.Contains(refusal, await response.Content.ReadAsStringAsync());
        Assert.Equal(before, GlobalFile(app));
        Assert.Equal(stored, StoredLicence(app));
    }

    [Fact]
    public async Task UserWithoutReadLicenseInfo_SeesNoLicence_CannotPost()
    {
        using var app = new ServerApp(Stored("[Trial]"));
        var user = await PlainUserClient(app);

        // Although a trial is stored, GET answers 204 for this user, and POST is refused with 403.
        Assert.Equal(HttpStatusCode.NoContent, (await user.GetAsync(Url)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync(Url, new { licenseType = "trial" })).StatusCode);
    }
}
