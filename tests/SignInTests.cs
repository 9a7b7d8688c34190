/*
 * Checks sign-in with Basic credentials against the running app: the first administrator is made
 * once and put in the only role, the listed account states are refused with 401, and an account
 * without a role reaches only what it is granted. Access is granted either by adding the account
 * to the administrators role or by making that role the default. Data protection keys kept in the
 * data folder's https-keydir are checked too: read back after a restart, an unreadable file left
 * in place, and key names outside the accepted form refused by FileSystemXmlRepository.
 */
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SignInTests
{
    // A trial sets no seat figure, so accounts made after the administrator are not archived.
    private const string TrialSettings = """{ "ClientSettings": { "Global": "{\"Licensing\":{\"License\":\"[Trial]\"}}" } }""";
    private const string User = "user@example.com";
    private const string Password = "User-pass-1";
    private const string LockSecret = "lock-secret";

    private static async Task<ServerUser> AddUserAsync(ServerApp app)
    {
        var users = app.Get<UserService>();
        await users.CreateUserAsync(users.CreateUserSource(User, User, lockSecret: LockSecret), CancellationToken.None);
        // Unlocking must use the lock secret the account was created with; the result is taken to
        // be the unlocked user.
        return (await users.UnlockUserAsync(users.CreateUserSource(User, password: Password, token: "t", cookieSecret: "c", lockSecret: LockSecret), CancellationToken.None))!;
    }

    private static async Task<ServerUser[]> AllUsersAsync(ServerApp app) =>
        await app.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, CancellationToken.None);

    [Fact]
    public async Task FirstAdministratorIsCreatedOnce()
    {
        var app = new ServerApp();
        // The first request builds the host, and start-up makes the administrator, so exactly one
        // user exists afterwards.
        Assert.Equal(HttpStatusCode.OK, (await app.CreateAdminClient().GetAsync("/ui-api/screenshotsSettings")).StatusCode);
        var admin = Assert.Single(await AllUsersAsync(app));
        // The administrator is created without a lock secret.
        Assert.Null(admin.LockSecret);

        app = app.Restart();
        using (app)
        {
            // After the restart the same administrator is found and no second one was created.
            Assert.Equal(admin.UserId, Assert.Single(await AllUsersAsync(app)).UserId);
            var roles = await app.Get<ServerRoleDatabase>().GetAllAsync(CancellationToken.None);
            // The single role lists only the administrator's id.
            Assert.Equal([admin.UserId], Assert.Single(roles).Users);
        }
    }

    [Fact]
    public async Task AdministratorReadsNoLicenceOnNewDataFolder()
    {
        using var app = new ServerApp();

        var response = await app.CreateAdminClient().GetAsync("/ui-api/license");

        // With no licence stored on a new data folder, the licence endpoint answers 204.
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task SignedInRequestRunsAsThatUser()
    {
        using var app = new ServerApp();
        // Relies on the first administrator getting user id 1, so this user settings file belongs
        // to it.
        app.WriteFile("settings/User-1.json", """{ "Screenshots": { "Enabled": true, "Dir": "/admin-shots" } }""");

        // The username is sent in upper case; sign-in still succeeds, and the request reads
        // settings in the administrator's own user scope.
        var response = await app.CreateClient(ServerApp.AdminUsername.ToUpperInvariant(), ServerApp.AdminPassword).GetStringAsync("/ui-api/screenshotsSettings");

        Assert.Contains("/admin-shots", response);
    }

    [Theory]
    [InlineData("wrong password")]
    [InlineData("unknown")]
    [InlineData("locked")]
    [InlineData("archived")]
    [InlineData("deleted")] // marked as deleted; UserService.DeleteAsync also removes the record
    public async Task RefusedSignInAnswers401(string account)
    {
        // With the trial the added account is active, so only the change chosen below causes the
        // refusal.
        using var app = new ServerApp(TrialSettings);
        var user = await AddUserAsync(app);
        var users = app.Get<UserService>();
        var (username, password) = (User, Password);
        switch (account)
        {
            case "wrong password": password = "Other-pass-1"; break;
            case "unknown": username = "other@example.com"; break;
            // Locking with a new lock secret locks the unlocked account again.
            case "locked": await users.LockUserAsync(users.CreateUserSource(User, lockSecret: "again"), CancellationToken.None); break;
            case "archived": await app.Get<IUserDatabase>().SaveAsync(user.Archive(), CancellationToken.None); break;
            // Archive and Delete return changed records that are saved straight to the user
            // database.
            case "deleted": await app.Get<IUserDatabase>().SaveAsync(user.Delete(), CancellationToken.None); break;
        }

        var response = await app.CreateClient(username, password).GetAsync("/ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task UngrantedOperationIs403AndLicenceAnswersAreEmpty()
    {
        using var app = new ServerApp(TrialSettings);
        await AddUserAsync(app);
        var client = app.CreateClient(User, Password);

        // An account in no role gets 403 on screenshot settings.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/screenshotsSettings")).StatusCode);
        // The licence answers are still open to it: 204 for the licence and all-null fields from
        // the check endpoint.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal("""{"errorMessage":null,"freeUpgradeExpirationDate":null,"quantity":null}""",
            await client.GetStringAsync("/ui-api/license/check?licenseName=a&licenseKey=b"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AdministratorsRoleOrDefaultRoleGrantsOperations(bool asDefault)
    {
        using var app = new ServerApp(TrialSettings);
        var user = await AddUserAsync(app);
        var roles = app.Get<ServerRoleDatabase>();
        var administrators = Assert.Single(await roles.GetAllAsync(CancellationToken.None));
        // Either the administrators role becomes the default role or the new user is appended to
        // its users; records are copied with "with".
        await roles.SaveAsync(asDefault ? administrators with { IsDefault = true } : administrators with { Users = [.. administrators.Users, user.UserId] }, CancellationToken.None);

        var response = await app.CreateClient(User, Password).GetAsync("/ui-api/screenshotsSettings");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task UiRequestsNeedASignedInUserAndAHandler()
    {
        using var app = new ServerApp();
        var request = JsonContent.Create(new { type = "none" });

        // Without credentials the request is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsync("/ui-api/requests", request)).StatusCode);
        // Signed in, a request type with no handler answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await app.CreateAdminClient().PostAsync("/ui-api/requests", request)).StatusCode);
    }

    [Fact]
    public void KeysAreReadBackAfterRestart()
    {
        var app = new ServerApp();
        var keyDir = Path.Combine(app.DataDir, "https-keydir");
        // Protecting a value makes the app create a key file in https-keydir.
        var secret = app.Get<IDataProtectionProvider>().CreateProtector("test").Protect("secret");
        var files = Directory.GetFiles(keyDir);
        Assert.NotEmpty(files);

        app = app.Restart();
        using (app)
        {
            // After the restart the payload still unprotects, and the file list is unchanged, so
            // the stored key was read back and no new key was made.
            Assert.Equal("secret", app.Get<IDataProtectionProvider>().CreateProtector("test").Unprotect(secret));
            Assert.Equal(files, Directory.GetFiles(keyDir));
        }
    }

    [Fact]
    public async Task UnreadableKeyFileIsSkippedAndKept()
    {
        using var app = new ServerApp();
        // A file that is not XML is placed in the key folder before the first request builds the
        // host.
        app.WriteFile("https-keydir/broken.xml", "not xml");

        Assert.Equal(HttpStatusCode.NoContent, (await app.CreateAdminClient().GetAsync("/ui-api/license")).StatusCode);
        // The request still succeeds and the broken file is left on disk.
        Assert.True(File.Exists(Path.Combine(app.DataDir, "https-keydir", "broken.xml")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("../key")]
    [InlineData("key.1")]
    [InlineData("ключ")]
    public void KeyNameWithOtherCharactersIsRefused(string name)
    {
        using var app = new ServerApp();
        // The repository is built directly from the settings snapshot and the logger factory taken
        // from the app.
        var repository = new FileSystemXmlRepository(app.Get<IGlobalAppSettingsSnapshot>(), app.Get<ILoggerFactory>());

        // A listing of every file in the data folder before the call, used to prove nothing was
        // written.
        var files = Directory.GetFiles(app.DataDir, "*", SearchOption.AllDirectories);

        Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), name));
        // Empty names, path parts, dots and non-ASCII letters are refused with
        // InvalidOperationException, and no file appears anywhere in the data folder.
        Assert.Equal(files, Directory.GetFiles(app.DataDir, "*", SearchOption.AllDirectories));
    }
}
