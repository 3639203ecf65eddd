/*
 * Hosts the real program in memory for the tests on a new temporary data folder, which is deleted
 * on dispose. The administrator and sampling settings are supplied through configuration, and the
 * Windows directory lookup is replaced by a fixed fake. Helpers create users, sign in through the
 * login API and build form posts. xUnit shares one instance across the server collection, so its
 * tests run one after another against the same database.
 */
using System;
using System.Collections.Concurrent;
using Autofac;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Server.Tests
{
  /// <summary>
  /// The real program on a temporary data folder, shared by all tests.
  /// </summary>
  public class ServerFixture : WebApplicationFactory<Program>
  {
    public const string AdminName = "admin@example.com";
    public const string Password = "Secret-123";

    /// <summary>
    /// A new Guid per fixture keeps separate hosts and earlier runs from sharing a folder.
    /// </summary>
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
      builder.UseSetting("DataFolder", DataFolder);
      builder.UseSetting("Administrator:Username", AdminName);
      builder.UseSetting("Administrator:Password", Password);
      builder.UseSetting("AppInsightsSampling:Percentage", "50");
      // The index 0 is how configuration binds the first element of a list.
      builder.UseSetting("AppInsightsSampling:ExcludedCategories:0", "Microsoft");
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
      // Registers the fake so tests resolve KnownAccounts as the IWindowsUserFinder.
      builder.ConfigureContainer<ContainerBuilder>(container => container.RegisterType<KnownAccounts>().As<IWindowsUserFinder>());
      return base.CreateHost(builder);
    }

    /// <summary>
    /// The Windows directory as tests see it: "DOM\Twin" is the account S-1-5-21-102, and
    /// S-1-5-21-5 is "DOM\eve", whose display name the lookup gives; no other account is known.
    /// </summary>
    private class KnownAccounts : IWindowsUserFinder
    {
      /// <summary>
      /// Any other name gives null, meaning the account is not found.
      /// </summary>
      public WindowsUser Find(string username) => username == @"DOM\Twin" ? new WindowsUser("S-1-5-21-102", username) : null;

      public WindowsUser FindBySecurityId(string securityIdentifier) =>
        securityIdentifier == "S-1-5-21-5" ? new WindowsUser(securityIdentifier, @"DOM\eve", (sid, _) => Task.FromResult("Eve " + sid)) : null;

      public string FindUser(string username, ConcurrentBag<string> samAccountNames) => null;
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    public IUserService Users => Get<IUserService>();

    /// <summary>
    /// Makes a local user as the start makes the administrator: create, then unlock with the
    /// same lock secret.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(string username, params Operation[] operations)
    {
      // Token and cookie secrets depend on the username, so each user made here gets its own
      // values.
      await Users.CreateUserAsync(Users.CreateUserSource(username, lockSecret: Encryption.EncodeLockSecret("lock")), default);
      // Every user gets the fixture's shared password, so SignInAsync works for each of them.
      var user = await Users.UnlockUserAsync(Users.CreateUserSource(username, password: Password, token: Encryption.EncodeLockSecret("token-" + username),
        cookieSecret: Encryption.EncodeLockSecret("cookie"), lockSecret: Encryption.EncodeLockSecret("lock")));
      // Each requested operation is stored as a server role after the unlock.
      foreach (var operation in operations)
        await Get<ServerRoleDatabase>().AddServerRoleAsync(new ServerRole { UserId = user.UserId, Operation = operation }, default);
      return user;
    }

    public async Task<ServerUser> FindAsync(string username)
    {
      // The key is lower-cased before the lookup, so mixed-case names find the same user; no match
      // gives null.
      return (await Get<IUserDatabase>().GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("ManicTime", username.ToLower()))).SingleOrDefault();
    }

    /// <summary>
    /// Redirects are not followed, so tests can assert on 302 responses and their Location header.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public async Task<HttpClient> SignInAsync(string username = AdminName)
    {
      var browser = Browser();
      var response = await browser.PostAsync("ui-api/login", Form(("username", username), ("password", Password)));
      // A rejected login fails the test; the returned client keeps the sign-in cookie for later
      // requests.
      Assert.True(response.IsSuccessStatusCode);
      return browser;
    }

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
    {
      return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // Clearing the SQLite pools closes pooled connections that could keep the database file open
      // and block deleting the folder.
      SqliteConnection.ClearAllPools();
      if (Directory.Exists(DataFolder))
        Directory.Delete(DataFolder, true);
    }
  }

  [CollectionDefinition("server")]
  public class ServerCollection : ICollectionFixture<ServerFixture>
  {
  }
}
