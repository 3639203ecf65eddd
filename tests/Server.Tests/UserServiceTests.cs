/*
 * Exercises the user service against a shared test server. It covers getting or creating users
 * from sign-in sources, local users that start locked and are unlocked with a secret, password
 * reset and its expiry, mail errors and deactivation. Secrets the service reads from a source are
 * wrapped with Encryption.EncodeLockSecret, and the returned users carry the plain values. Within
 * a test, later steps depend on earlier ones because each call changes the same stored user.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Server.Tests
{
  [Collection("server")]
  public class UserServiceTests
  {
    private readonly ServerFixture _server;
    private readonly IUserService _users;

    public UserServiceTests(ServerFixture server)
    {
      _server = server;
      _users = server.Users;
    }

    /// <summary>
    /// Casts the source back to its concrete type so tests can set PasswordResetDate on it. The
    /// second argument is always null here.
    /// </summary>
    private ManicTimeUser Source(string username, string password = null, string token = null, string cookieSecret = null, string lockSecret = null, string resetSecret = null)
    {
      return (ManicTimeUser)_users.CreateUserSource(username, null, password, token, cookieSecret, lockSecret, resetSecret);
    }

    private async Task<ServerUser> SaveAsync(ServerUser user)
    {
      return await _server.Get<IUserDatabase>().SaveAsync(user, default);
    }

    /// <summary>
    /// Wraps a secret the way the service expects to receive it. For example, E("first") given as
    /// the lock secret comes back as LockSecret "first".
    /// </summary>
    private static string E(string secret) => Encryption.EncodeLockSecret(secret);

    [Fact]
    public async Task GetOrCreateFindsOrMakesUsersFromSignInSources()
    {
      // The display name comes from the source's lookup callback, which is given the sid; here it
      // yields "Ann S-1-5-21-9".
      var created = await _users.GetOrCreateUsersAsync(new[] { new WindowsUser("S-1-5-21-9", @"DOM\ann", (sid, _) => Task.FromResult("Ann " + sid)) }, default);
      Assert.Equal(("Windows", "S-1-5-21-9", @"DOM\ann", "Ann S-1-5-21-9"), (created[0].UserType, created[0].UserKey, created[0].Username, created[0].DisplayName));
      // The same sid with a new username finds the stored user. The username follows the source,
      // while the display name stays because this source has no lookup callback.
      var existing = await _users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-9", @"DOM\ann.renamed"), default);
      Assert.True(existing.Existed);
      Assert.Equal((created[0].UserId, @"DOM\ann.renamed", "Ann S-1-5-21-9"), (existing.ServerUser.UserId, existing.ServerUser.Username, existing.ServerUser.DisplayName));
      // A local source for an unknown address is not created on the fly; UserNotFoundException is
      // thrown instead.
      await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(Source("nobody@example.com"), default));
    }

    [Fact]
    public async Task GetOrCreateFromTwoRequestsAtOnceStoresOneUser()
    {
      // Each request gets its own DI scope, so the two calls use separate scoped services, as two
      // separate requests would.
      async Task<GetOrCreateUserResult> Request()
      {
        await using var scope = _server.Services.CreateAsyncScope();
        var source = new WindowsUser("S-1-5-21-300", @"DOM\both", async (sid, cancellationToken) =>
        {
          // The 200 ms delay in the name lookup keeps both requests inside get-or-create at the
          // same time, so the race actually happens.
          await Task.Delay(200, cancellationToken);
          return "Both";
        });
        return await scope.ServiceProvider.GetRequiredService<IUserService>().GetOrCreateUserAsync(source, default);
      }
      var results = await Task.WhenAll(Request(), Request());
      // One call must report creating the user and the other finding it. Sorting puts false before
      // true, so the check holds whichever call won.
      Assert.Equal(new[] { false, true }, results.Select(r => r.Existed).OrderBy(existed => existed));
      Assert.Single(await _server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("Windows", "S-1-5-21-300")));
    }

    [Fact]
    public async Task LocalUserIsCreatedLockedAndUnlocked()
    {
      var created = await _users.CreateUserAsync(Source("Local@Example.com", lockSecret: E("first")), default);
      // The address is lower-cased into the key, and the lock secret is kept, so the user starts
      // locked.
      Assert.Equal(("ManicTime", "local@example.com", "first"), (created.UserType, created.UserKey, created.LockSecret));
      // A username that is not an address is rejected with ArgumentException.
      await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(Source("not-an-address", lockSecret: E("first")), default));

      // A wrong lock secret returns null and leaves the lock in place, since the next call with
      // the right secret still succeeds.
      Assert.Null(await _users.UnlockUserAsync(Source("local@example.com", "pw", E("token"), E("cookie"), E("wrong"))));
      var unlocked = await _users.UnlockUserAsync(Source("local@example.com", "pw", E("token"), E("cookie"), E("first")));
      // Unlocking clears the lock secret, stores the token and cookie secret as given, and stores
      // a hash of the password.
      Assert.Equal((null, "token", "cookie"), (unlocked.LockSecret, unlocked.Token, unlocked.CookieSecret));
      Assert.True(_server.Get<PasswordHasher>().VerifyPassword(unlocked.PasswordHash, "pw"));

      var locked = await _users.LockUserAsync(Source("local@example.com", lockSecret: E("second")));
      Assert.Equal("second", locked.LockSecret);
      // Locking an address with no stored user returns null.
      Assert.Null(await _users.LockUserAsync(Source("other@example.com", lockSecret: E("second"))));
    }

    [Fact]
    public async Task ForgottenPasswordsAreResetOrExpire()
    {
      var user = await _server.CreateUserAsync("forgot@example.com");
      var forget = Source("forgot@example.com", resetSecret: E("reset"));
      // The caller sets the reset date; the returned user carries the plain reset secret.
      forget.PasswordResetDate = DateTime.Now;
      Assert.Equal("reset", (await _users.ForgetPasswordAsync(forget)).PasswordResetSecret);

      // A wrong reset secret returns null, and the stored secret still matches in the next call.
      Assert.Null(await _users.ResetPasswordAsync(Source("forgot@example.com", "new", E("t2"), E("c2"), resetSecret: E("wrong"))));
      var reset = await _users.ResetPasswordAsync(Source("forgot@example.com", "new", E("t2"), E("c2"), resetSecret: E("reset")));
      Assert.Equal((null, null, "t2"), (reset.PasswordResetSecret, reset.PasswordResetDate, reset.Token));
      Assert.True(_server.Get<PasswordHasher>().VerifyPassword(reset.PasswordHash, "new"));

      var hard = await _users.ResetPasswordHardAsync(Source("forgot@example.com", "hard", "t3", "c3"), default);
      // The hard reset takes the token and cookie secret unwrapped and stores their hashes, unlike
      // the reset above, which stored "t2" as given.
      Assert.Equal((CryptoSecureHash.Hash("t3"), CryptoSecureHash.Hash("c3")), (hard.Token, hard.CookieSecret));
      Assert.Null(await _users.ResetPasswordHardAsync(Source("unknown@example.com", "hard", "t3", "c3"), default));

      var locked = await _users.CreateUserAsync(Source("forgot-locked@example.com", lockSecret: E("lock")), default);
      var lockedForget = Source("forgot-locked@example.com", resetSecret: E("reset"));
      lockedForget.PasswordResetDate = DateTime.Now;
      // A user still locked since creation cannot start a password reset, so null is returned.
      Assert.Null(await _users.ForgetPasswordAsync(lockedForget));

      // The reset dates are 25 and 23 hours in the past, so the expiry limit lies between them and
      // only the older secret is cleared.
      var old = await SaveAsync(hard with { PasswordResetSecret = "old", PasswordResetDate = DateTime.Now.AddHours(-25) });
      var recent = await SaveAsync(locked with { PasswordResetSecret = "recent", PasswordResetDate = DateTime.Now.AddHours(-23) });
      await _users.RemoveAllExpiredPasswordResetsAsync(default);
      Assert.Null((await _server.FindAsync(old.Username)).PasswordResetSecret);
      Assert.Equal("recent", (await _server.FindAsync(recent.Username)).PasswordResetSecret);
    }

    [Fact]
    public async Task MailErrorIsKeptOnlyForInvitedLocalUsers()
    {
      var invited = await _users.CreateUserAsync(Source("invited@example.com", lockSecret: E("lock")), default);
      await _users.SetMailErrorAsync(invited.UserId, "mailbox full", default);
      // An invited user is a local user that is still locked, and its mail error is stored.
      Assert.Equal("mailbox full", (await _server.FindAsync("invited@example.com")).MailError);

      var active = await _server.CreateUserAsync("active-mail@example.com");
      // Active local users and Windows users both refuse a mail error with
      // InvalidOperationException, and a negative id gets ArgumentException.
      await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(active.UserId, "x", default));
      var windows = (await _users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-77", @"DOM\mail"), default)).ServerUser;
      await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(windows.UserId, "x", default));
      await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(-5, "x", default));
    }

    [Fact]
    public async Task DeactivatedUsersCanNoLongerSignIn()
    {
      var user = await _server.CreateUserAsync("deactivate@example.com");
      await using (var context = await _server.Get<IDbContextFactory<ServerDbContext>>().CreateDbContextAsync())
      {
        // One timeline is already deleted and one is live; after deactivation the scan must list
        // only the live one, so deactivation keeps live timelines.
        context.Timelines.Add(new() { TimelineKey = "deactivate-deleted", UserId = user.UserId, Deleted = true });
        context.Timelines.Add(new() { TimelineKey = "deactivate-live", UserId = user.UserId });
        await context.SaveChangesAsync();
      }
      var deactivated = await _users.DeactivateAsync(user, default);
      // Deactivation clears the password hash, token and cookie secret, which is why the login
      // below fails.
      Assert.Equal((null, null, null), (deactivated.PasswordHash, deactivated.Token, deactivated.CookieSecret));
      Assert.Equal(new[] { "deactivate-live" }, (await _server.Get<Oblatix.ManicTime.Server.Timelines.ITimelineService>().ScanAllTimelines(user.UserId, default)).Select(t => t.TimelineKey));
      Assert.False((await _server.Browser().PostAsync("ui-api/login", ServerFixture.Form(("username", "deactivate@example.com"), ("password", ServerFixture.Password)))).IsSuccessStatusCode);

      var other = await _server.CreateUserAsync("deactivate2@example.com");
      Assert.Null((await _users.DeactivateUser(other, default)).Token);
      // A user whose key matches no stored user makes DeactivateUser return null.
      Assert.Null(await _users.DeactivateUser(other with { UserKey = "gone@example.com" }, default));
    }
  }
}
