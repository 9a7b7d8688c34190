/*
 * Exercises UserService across the account lifecycle: creating locked local accounts, unlocking
 * and locking them, forgetting and resetting passwords, changing email, mail error, team and
 * active state, getting or creating Windows identities, computing allowed operations, and renaming
 * duplicates. Helpers build ManicTimeUser and WindowsUser sources, and most tests restart the
 * ServerApp before asserting, so they check what reached users.json. The tests expect tokens and
 * cookie secrets stored as SHA-512 hashes, passwords checked through PasswordHasher, and lock and
 * reset secrets recoverable with SecretHasher.Decrypt; NotPlain scans the raw file to confirm no
 * secret appears as plain text.
 */
using System.Text.Json;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Op = Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

public class UserServiceTests
{
    const string Name = "new.user@x.io";
    /// <summary>
    /// Tests compare this array with results sorted by Order(), which sorts enum values by number,
    /// so the entries must stay in ascending enum order; NoPassword[1..] drops ChangeEmail.
    /// </summary>
    static readonly Op[] NoPassword = [Op.ChangeEmail, Op.SetPrimaryTeam, Op.Deactivate, Op.Delete];

    /// <summary>
    /// With trial true the client Global settings carry a trial licence; with false the Global
    /// value is null and, as the licence test shows, new users come out archived.
    /// </summary>
    static string Settings(string auth, bool trial = true) =>
        JsonSerializer.Serialize(new { AuthenticationType = auth, ClientSettings = new { Global = trial ? "{\"Licensing\":{\"License\":\"[Trial]\"}}" : null } });

    static IUserDatabase Db(ServerApp app) => app.Get<IUserDatabase>();

    /// <summary>
    /// Single() throws on zero or several matches, so a missing or duplicated id fails the test
    /// here.
    /// </summary>
    static async Task<ServerUser> Stored(ServerApp app, int id) =>
        (await Db(app).GetAsync(UserDatabaseQuery.All.WithUserId(id), default)).Single();

    /// <summary>
    /// Reads the raw users.json from the data directory rather than going through the database.
    /// </summary>
    static void NotPlain(ServerApp app, params string[] secrets) =>
        Assert.All(secrets, x => Assert.DoesNotContain(x, File.ReadAllText(Path.Combine(app.DataDir, "users.json"))));

    static Task Bad(Func<Task> call) => Assert.ThrowsAsync<ArgumentException>(call);

    static bool Verify(ServerApp app, ServerUser u, string p) => app.Get<PasswordHasher>().VerifyPassword(u.PasswordHash!, p);

    /// <summary>
    /// Passing a null lock secret makes creation throw ArgumentException, as the refusal test
    /// shows.
    /// </summary>
    static Task<ServerUser> Create(UserService s, string name = Name, string? lockSecret = "lock-1") =>
        s.CreateUserAsync(s.CreateUserSource(name, "New", lockSecret: lockSecret), default);

    /// <summary>
    /// Unlocking succeeds only when the lock secret matches the one given at creation; otherwise it
    /// returns null.
    /// </summary>
    static Task<ServerUser?> Unlock(UserService s, string name = Name, string lockSecret = "lock-1") =>
        s.UnlockUserAsync(s.CreateUserSource(name, password: "Pass-1", token: "tok-1", cookieSecret: "cookie-1", lockSecret: lockSecret), default);

    /// <summary>
    /// Unlocks by the stored Username returned from Create, and uses the null-forgiving operator
    /// because Unlock returns null on refusal.
    /// </summary>
    static async Task<ServerUser> Unlocked(UserService s, string name = Name) => (await Unlock(s, (await Create(s, name)).Username))!;

    /// <summary>
    /// ageHours backdates PasswordResetDate; the reset test uses 23 and 25 hours to fall on either
    /// side of the expiry sweep.
    /// </summary>
    static ManicTimeUser Source(string name = Name, string? password = "Pass-2", string? resetSecret = "reset-1", double ageHours = 0) =>
        new(name, password: password, token: "tok-2", cookieSecret: "cookie-2", passwordResetSecret: resetSecret) { PasswordResetDate = DateTime.UtcNow.AddHours(-ageHours) };

    /// <summary>
    /// The details callback waits delay milliseconds, so concurrent calls overlap, and returns an
    /// email built from the SID.
    /// </summary>
    static WindowsUser Windows(string sid, string name = "DOM\\win", string? display = "Win", int delay = 0) =>
        new(sid, name, async (_, _) => { await Task.Delay(delay); return new UserDetails(display, sid + "@win.example"); });

    [Fact]
    public async Task CreateUser_SavesLockedAccount()
    {
        var app = new ServerApp();
        // The mixed-case name is kept as Username, while UserKey is expected in lower case; a
        // created account has no password hash.
        var id = (await Create(app.Get<UserService>(), "New.User@x.io")).UserId;

        using (app = app.Restart())
        {
            var user = await Stored(app, id);
            Assert.Equal(("ManicTime", Name, "New.User@x.io", "New", null), (user.UserType, user.UserKey, user.Username, user.DisplayName, user.PasswordHash));
            Assert.Equal("lock-1", SecretHasher.Decrypt(user.LockSecret!));
        }
    }

    [Fact]
    public async Task UnlockAndLock_SetHashedSecretsAndLock()
    {
        var app = new ServerApp();
        var s = app.Get<UserService>();
        // Both users are unlocked with Pass-1, then only the second is locked again with a new
        // lock secret.
        var ids = new[] { (await Unlocked(s)).UserId, (await Unlocked(s, "b@x.io")).UserId };
        await s.LockUserAsync(s.CreateUserSource("b@x.io", lockSecret: "lock-2"), default);

        using (app = app.Restart())
        {
            var (user, locked) = (await Stored(app, ids[0]), await Stored(app, ids[1]));
            // Locking keeps the password, so both verify Pass-1; only the unlocked user has no
            // lock secret.
            Assert.True(Verify(app, user, "Pass-1") && Verify(app, locked, "Pass-1") && user.LockSecret == null);
            Assert.Equal((SecretHasher.ToSha512("tok-1"), SecretHasher.ToSha512("cookie-1"), "lock-2"), (user.Token, user.CookieSecret, SecretHasher.Decrypt(locked.LockSecret!)));
            NotPlain(app, "lock-2", "Pass-1", "tok-1", "cookie-1");
        }
    }

    [Fact]
    public async Task Reset_WithMatchingSecretOrHard_OldRequestsCleared()
    {
        var app = new ServerApp();
        var s = app.Get<UserService>();
        // In a fresh app these three users get ids 2, 3 and 4 in this order, which the restarted
        // reads below rely on.
        foreach (var name in new[] { Name, "b@x.io", "c@x.io" })
            await Unlocked(s, name);
        // Trace: the first user forgets and then resets with the matching secret, so Pass-2
        // applies and the reset secret is cleared; b is hard-reset to Pass-3 without any secret;
        // b's request 23 hours old survives the sweep while c's 25-hour-old request is removed.
        await s.ForgetPasswordAsync(Source(), default);
        await s.ResetPasswordAsync(Source(), default);
        await s.ResetPasswordHardAsync(Source("b@x.io", "Pass-3", null), default);
        await s.ForgetPasswordAsync(Source("b@x.io", ageHours: 23), default);
        await s.ForgetPasswordAsync(Source("c@x.io", ageHours: 25), default);
        await s.RemoveAllExpiredPasswordResetsAsync(default);
        // A reset with the wrong secret returns null and leaves b's password and pending secret as
        // they were.
        Assert.Null(await s.ResetPasswordAsync(Source("b@x.io", resetSecret: "wrong"), default));

        using (app = app.Restart())
        {
            var users = await Task.WhenAll(new[] { 2, 3, 4 }.Select(id => Stored(app, id)));
            Assert.True(Verify(app, users[0], "Pass-2") && Verify(app, users[1], "Pass-3"));
            Assert.Equal("reset-1", SecretHasher.Decrypt(users[1].PasswordResetSecret!));
            Assert.Null(users[0].PasswordResetSecret ?? users[2].PasswordResetSecret);
            NotPlain(app, "reset-1", "Pass-2", "tok-2", "cookie-2", "Pass-3");
        }
    }

    [Fact]
    public async Task Refused_WrongLockSecretLockedUserBadArguments()
    {
        using var app = new ServerApp();
        var s = app.Get<UserService>();
        var locked = await Create(s);

        // The user stays locked, so a wrong lock secret and a forgotten-password request both
        // return null.
        Assert.Null(await Unlock(s, lockSecret: "wrong"));
        Assert.Null(await s.ForgetPasswordAsync(Source(), default));
        // A null lock secret, a name that is not an email and a name in display-name form are all
        // rejected as arguments.
        await Bad(() => Create(s, "a@x.io", null));
        await Bad(() => Create(s, "not-an-email"));
        await Bad(() => Create(s, "A <a@x.io>"));
        await Bad(() => s.ForgetPasswordAsync(Source(resetSecret: null), default));
        await Bad(() => s.ResetPasswordAsync(Source(password: null), default));
        await Bad(() => s.ResetPasswordHardAsync(Source(password: null), default));
        // Locking without a lock secret and unlocking without a password are argument errors too.
        await Bad(() => s.LockUserAsync(s.CreateUserSource(Name), default));
        await Bad(() => s.UnlockUserAsync(s.CreateUserSource(Name, lockSecret: "lock-1"), default));
        // The stored user must still equal the user returned by Create, so none of the refused
        // calls wrote anything.
        Assert.Equal(locked, await Stored(app, locked.UserId));
    }

    [Fact]
    public async Task ChangeEmailMailErrorTeamActive_AreSaved()
    {
        var app = new ServerApp();
        var s = app.Get<UserService>();
        var local = await Unlocked(s);
        var locked = await Create(s, "l@x.io");
        var windows = (await s.GetOrCreateUserAsync(Windows("S-1-5-1"), default)).User;
        // For a local user a new email becomes the Username and replaces the token while the
        // password still verifies; for a Windows user it sets RemoteEmail.
        await s.ChangeUserEmailAsync(local.UserId, "Changed@x.io", default);
        await s.ChangeUserEmailAsync(windows.UserId, "win@x.io", default);
        await s.SetMailErrorAsync(locked.UserId, "bad", default);
        await s.SetPrimaryTeamAsync(local.UserId, 7, default);
        // Each call flips IsActive, so this sets it to 0 and the call after the restart sets it
        // back to 1.
        await s.ChangeUserIsActiveStateAsync(windows, default);

        using (app = app.Restart())
        {
            // The lookup uses different casing from the stored email and still finds the user.
            var user = await app.Get<UserService>().GetAsync(new ManicTimeUser("changed@X.IO"), default);
            Assert.Equal((local.UserId, "Changed@x.io", 7), (user.UserId, user.Username, user.PrimaryTeamId));
            Assert.True(Verify(app, user, "Pass-1") && local.Token != user.Token);
            Assert.Equal("bad", (await Stored(app, locked.UserId)).MailError);
            Assert.True(await Stored(app, windows.UserId) is { RemoteEmail: "win@x.io", IsActive: 0 });
            await app.Get<UserService>().ChangeUserIsActiveStateAsync(windows, default);
            Assert.Equal(1, (await Stored(app, windows.UserId)).IsActive);
        }
    }

    [Fact]
    public async Task ChangeEmailMailErrorTeamActive_Refused()
    {
        using var app = new ServerApp();
        var s = app.Get<UserService>();
        var other = await Db(app).SaveAsync(new ServerUser { UserType = "Other", UserKey = "o" }, default);

        // An unknown id gives NotFoundException, while a user of another type gives
        // UserNotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => s.ChangeUserEmailAsync(99, "x@y.z", default));
        await Assert.ThrowsAsync<UserNotFoundException>(() => s.ChangeUserEmailAsync(other.UserId, "x@y.z", default));
        await Bad(() => s.SetMailErrorAsync(99, "e", default));
        // SetMailError is refused with InvalidOperationException for the non-local user and for
        // user 1.
        foreach (var id in new[] { other.UserId, 1 })
            await Assert.ThrowsAsync<InvalidOperationException>(() => s.SetMailErrorAsync(id, "e", default));
        // Setting the team of an unknown id, or toggling an unsaved user, returns null instead of
        // throwing.
        Assert.Null(await s.SetPrimaryTeamAsync(99, 1, default));
        Assert.Null(await s.ChangeUserIsActiveStateAsync(new ServerUser(), default));
    }

    [Fact]
    public async Task GetOrCreate_CreatesOutsideIdentityOnceWithItsDetails()
    {
        var app = new ServerApp();
        var s = app.Get<UserService>();
        // Five overlapping requests for one SID must yield exactly one creation; the others report
        // that the user existed.
        var first = await Task.WhenAll(new int[5].Select(_ => s.GetOrCreateUserAsync(Windows("S-1-5-1", delay: 50), default)));
        // The new SID gets id 3, while S-1-5-1 keeps id 2 and takes the new account name.
        var users = await s.GetOrCreateUsersAsync([Windows("S-1-5-2"), Windows("S-1-5-1", "DOM\\renamed")], default);
        // A local ManicTime identity is never created here and fails with UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => s.GetOrCreateUserAsync(s.CreateUserSource(Name), default));

        using (app = app.Restart())
        {
            Assert.Equal((1, 3, 2), (first.Count(r => !r.Existed), users[0].UserId, users[1].UserId));
            var user = await app.Get<UserService>().GetAsync(Windows("S-1-5-1"), default);
            Assert.Equal(("Windows", 2, "DOM\\renamed", "Win", "S-1-5-1@win.example"), (user.UserType, user.UserId, user.Username, user.DisplayName, user.Email));
        }
    }

    [Fact]
    public async Task Operations_FollowUserTypeCurrentUserAndDeletion()
    {
        using var app = new ServerApp(Settings("ManicTime"));
        var s = app.Get<UserService>();
        await Unlocked(s);
        await s.GetOrCreateUserAsync(Windows("S-1-5-1"), default);
        await Db(app).SaveAsync(new ServerUser { Deleted = true }, default);
        await Db(app).SaveAsync(new ServerUser { UserType = "Other" }, default);
        var users = await Db(app).GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default);

        // Results are keyed by user id, with user 1 as the current user: user 1 may not delete or
        // deactivate itself, unlocked local user 2 gets every operation, Windows user 3 gets no
        // password or lock operations, deleted user 4 gets none, and the other-type user 5 also
        // loses ChangeEmail.
        var ops = await s.GetUsersOperationsAsync(1, users, default);

        Assert.Equal([Op.ChangeEmail, Op.ResetPassword, Op.Lock, Op.SetPrimaryTeam], ops[1].Order());
        Assert.Equal(Enum.GetValues<Op>(), ops[2].Order());
        Assert.Equal(NoPassword, ops[3].Order());
        Assert.Empty(ops[4]);
        Assert.Equal(NoPassword[1..], ops[5].Order());
        Assert.Equal((false, true), (await s.IsOperationAllowedAsync(users[0], Op.Delete, 1, default), await s.IsOperationAllowedAsync(users[0], Op.Lock, 1, default)));
    }

    [Theory]
    [InlineData("Windows", true)]
    [InlineData("ManicTime", false)]
    public async Task Operations_PasswordAndLockOnlyLocalAuthWithinLicence(string auth, bool trial)
    {
        using var app = new ServerApp(Settings(auth, trial));
        var s = app.Get<UserService>();
        var user = await Unlocked(s);

        // Under Windows authentication, or without a trial licence, where the user is archived,
        // password and lock operations are withheld.
        Assert.Equal(!trial, user.Archived);
        Assert.Equal(NoPassword, (await s.GetAllowedOperationsAsync(user, 1)).Order());
    }

    [Theory]
    [InlineData("Windows", "DOM\\bob_old", "dom\\BOB_old1", "DOM\\bob", "bob@dom.example")]
    [InlineData("ManicTime", "DOM\\bob", "dom\\BOB_old", "Dom\\Bob_old1", "S-1-5-9@win.example")]
    public async Task RenameDuplicatesAndUpdateNames_DirectoryUnderWindowsAuth(string auth, string first, string second, string third, string email)
    {
        var app = new ServerApp(Settings(auth));
        // The directory knows only S-1-5-9, under the account name DOM\bob with its own display
        // name and email.
        app.WriteFile("windows-directory.json", "[{\"SecurityId\":\"S-1-5-9\",\"AccountName\":\"DOM\\\\bob\",\"DisplayName\":\"Bob B\",\"Email\":\"bob@dom.example\"}]");
        var s = app.Get<UserService>();
        // The three account names differ only in case, so they count as duplicates.
        var users = await s.GetOrCreateUsersAsync([Windows("S-1-5-7", "DOM\\bob"), Windows("S-1-5-8", "dom\\BOB"), Windows("S-1-5-9", "Dom\\Bob", "Bob B")], default);
        await s.RenameDuplicateUsernames(default);
        await s.UpdateNamesFromActiveDirectory(await Db(app).GetAllUsersAsync(default), default);

        using (app = app.Restart())
        {
            var stored = await Task.WhenAll(users.Select(u => Stored(app, u.UserId)));
            // Under Windows authentication the first two get the suffixes _old and _old1, and the
            // third takes the directory's account name and email; under ManicTime authentication
            // the first keeps its name, the other two get the suffixes, and the email stays the
            // one from the callback.
            Assert.Equal([first, second, third], stored.Select(u => u.Username));
            Assert.Equal(("Bob B", email), (stored[2].DisplayName, stored[2].Email));
        }
    }
}
