/*
 * Exercises user removal against a shared test server. A helper seeds one user with timelines,
 * team membership, an audit log entry, sharing info with an invite, and screenshot folders. A
 * shared assertion then checks that the user row, its server roles, its live timelines and its
 * team membership are gone. Removal runs either in two calls, first marking the user deleted and
 * then clearing references, or as one sweep over all users marked deleted. Other tests cover
 * deleting one owner's timelines, pruning per-user custom work times, user query filters and
 * renaming duplicate Windows usernames.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.FileCaching;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Xunit;

namespace Server.Tests
{
  /// <summary>
  /// Puts this class in the same collection as the other server tests, so xUnit runs them one after
  /// another against the same database and data folder. Each test therefore uses its own usernames
  /// and ids.
  /// </summary>
  [Collection("server")]
  public class UserRemovalTests
  {
    private readonly ServerFixture _server;
    private readonly IUserService _users;

    public UserRemovalTests(ServerFixture server)
    {
      _server = server;
      _users = server.Users;
    }

    /// <summary>
    /// Each call makes a new context from the server's factory, and the caller disposes it. Reads
    /// therefore see what other contexts and services have committed.
    /// </summary>
    private ServerDbContext Context() => _server.Get<IDbContextFactory<ServerDbContext>>().CreateDbContext();

    /// <summary>
    /// A user with something in every store that keeps a reference to it; gives the user and the
    /// team it shares with another user.
    /// </summary>
    private async Task<(ServerUser User, Team Team)> UserWithReferencesAsync(string username)
    {
      // The EditSettings operation is passed so the user starts with rights that the later server
      // role check must find cleared.
      var user = await _server.CreateUserAsync(username, Operation.EditSettings);
      using var context = Context();
      context.AddRange(new Timeline { TimelineKey = username + "/primary", UserId = user.UserId, IsPrimary = true },
        new Timeline { TimelineKey = username + "/secondary", UserId = user.UserId });
      // The user sits between two other ids, so the later check proves that removal drops only
      // this id and keeps the rest in order, 999 then 998.
      var team = new Team { UserIds = new List<int> { 999, user.UserId, 998 } };
      var sharing = new TimelineSharingInfo { UserId = user.UserId };
      context.AddRange(team, new AuditlogEntry { UserId = user.UserId }, sharing);
      // Saved before the invite is added so that sharing.Id is filled in for the invite's
      // TimelineSharingInfoId.
      await context.SaveChangesAsync();
      context.Add(new SharedTimelineInvite { TimelineSharingInfoId = sharing.Id });
      await context.SaveChangesAsync();
      // One folder per screenshot kind, named by the user id. The removal tests check that these
      // folders are gone.
      foreach (var kind in new[] { "screenshots", "temporary-screenshots" })
        Directory.CreateDirectory(Path.Combine(_server.DataFolder, kind, user.UserId.ToString()));
      return (user, team);
    }

    /// <summary>
    /// Every removal path must pass these checks. AllAsync is also true when no timeline of the
    /// user is left, so both soft and hard deletion of timelines pass.
    /// </summary>
    private async Task AssertNoReferencesAsync(ServerUser user, Team team)
    {
      using var context = Context();
      Assert.False(await context.Users.AnyAsync(u => u.UserId == user.UserId));
      Assert.Empty(await _server.Get<ServerRoleDatabase>().GetServerRolesAsync(user.UserId, default));
      Assert.True(await context.Timelines.Where(t => t.UserId == user.UserId).AllAsync(t => t.Deleted));
      Assert.Equal(new[] { 999, 998 }, (await context.Teams.SingleAsync(t => t.Id == team.Id)).UserIds);
    }

    [Fact]
    public async Task RemovingAUserClearsEveryReference()
    {
      var (user, team) = await UserWithReferencesAsync("remove@example.com");
      // The settings file holds one entry for this user and one for id 4242, and only the 4242
      // entry may survive removal.
      File.WriteAllText(Path.Combine(_server.DataFolder, "custom-work-time-settings.json"),
        JsonConvert.SerializeObject(new[] { new CustomWorkTimeSetting { UserId = user.UserId, TimelineId = 1 }, new CustomWorkTimeSetting { UserId = 4242, TimelineId = 2 } }));
      // The theme is written under the global scope plus a per-user scope keyed by the user id as
      // text. Removal must empty that user scope.
      var userScope = new[] { SettingsScope.Global, new SettingsScope("User", user.UserId.ToString()) };
      using (var settings = await _server.Get<GlobalAppSettings>().GetUpdaterAsync(userScope, null, default))
      {
        settings.Set("theme", "dark");
        await settings.CommitAsync();
      }

      // After this call the row can still be fetched with its Deleted flag set; the actual
      // clearing is left to RemoveAllUserReferences.
      await _users.RemoveAllAsync(user.UserId, default);
      Assert.True((await _server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.AllMarkedAsDeleted.WithUserIds(user.UserId))).Single().Deleted);
      await _users.RemoveAllUserReferences(user.UserId, default);

      await AssertNoReferencesAsync(user, team);
      using var context = Context();
      Assert.False(await context.AuditlogEntries.AnyAsync(e => e.UserId == user.UserId));
      Assert.False(await context.TimelineSharingInfos.AnyAsync(s => s.UserId == user.UserId));
      // Finds any invite whose sharing info no longer exists, which proves invites are removed
      // together with their sharing info.
      Assert.False(await context.SharedTimelineInvites.AnyAsync(i => !context.TimelineSharingInfos.Any(s => s.Id == i.TimelineSharingInfoId)));
      Assert.False(Directory.Exists(Path.Combine(_server.DataFolder, "screenshots", user.UserId.ToString())));
      // Only the unrelated 4242 entry is left in the JSON file after removal.
      Assert.Equal(new[] { 4242 }, JsonConvert.DeserializeObject<CustomWorkTimeSetting[]>(File.ReadAllText(Path.Combine(_server.DataFolder, "custom-work-time-settings.json"))).Select(s => s.UserId));
      Assert.Null(_server.Get<GlobalAppSettings>().GetSnapshot(userScope).Get<string>("theme"));
    }

    [Fact]
    public async Task UsersMarkedAsDeletedAreDeletedUntilNoneIsLeft()
    {
      var (first, firstTeam) = await UserWithReferencesAsync("deleted1@example.com");
      var (second, secondTeam) = await UserWithReferencesAsync("deleted2@example.com");
      var users = _server.Get<IUserDatabase>();
      // Saving the result of Delete() flags each user while leaving every reference in place, so
      // the sweep below has two users to clean up.
      await users.SaveAsync(first.Delete(), default);
      await users.SaveAsync(second.Delete(), default);

      // Every flagged user must be processed, not only the first one found, so afterwards no
      // deleted user remains.
      await _users.RemoveAllDeletedUserReferencesAsync(default);

      Assert.Null(await users.GetFirstDeletedUserAsync(default));
      await AssertNoReferencesAsync(first, firstTeam);
      await AssertNoReferencesAsync(second, secondTeam);
      // Also checks the second user's temporary screenshot folder, so the sweep must reach past
      // the first user.
      Assert.False(Directory.Exists(Path.Combine(_server.DataFolder, "temporary-screenshots", second.UserId.ToString())));
    }

    [Fact]
    public async Task DeletingUserTimelinesLeavesOtherOwnersTimelines()
    {
      var (user, _) = await UserWithReferencesAsync("timelines@example.com");
      using (var context = Context())
      {
        // A timeline owned by another id, 4343, that DeleteUserTimelines must leave in place.
        context.Add(new Timeline { TimelineKey = "timelines/other", UserId = 4343 });
        await context.SaveChangesAsync();
      }
      await _users.DeleteUserTimelines(user.UserId, default);
      var left = await _server.Get<ITimelineService>().GetTimelinesAsync(default);
      Assert.DoesNotContain(left, t => t.OwnerId == user.UserId);
      Assert.Contains(left, t => t.TimelineKey == "timelines/other");
    }

    [Fact]
    public async Task CustomWorkTimesOfTheUserAloneAreRemoved()
    {
      var settings = _server.Get<GlobalAppSettings>();
      using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
      {
        // The JSON uses single quotes, which Newtonsoft accepts. There are three entries: user
        // scope for 7, user scope for 8, and a team scope that also carries UserId 7.
        updater.SetWorkTimeCustomWorkTime(JsonConvert.DeserializeObject<List<CustomWorkTime>>(
          "[{'Scope':'User','UserId':7,'Hours':8},{'Scope':'User','UserId':8,'Hours':6},{'Scope':'Team','UserId':7,'TeamId':3}]"));
        await updater.CommitAsync();
      }

      // Syncing for 7 drops only its User-scope entry. The Team entry with UserId 7 stays because
      // its scope is Team.
      await _users.SyncCustomWorkTimesAsync(7, default);

      var left = settings.GetSnapshot().GetWorkTimeCustomWorkTime();
      Assert.Equal(new[] { (CustomWorkTimeScope.User, 8), (CustomWorkTimeScope.Team, 7) }, left.Select(w => (w.Scope, w.UserId.Value)));
      // The Hours value of the remaining user-8 entry comes through, so kept entries retain their
      // extra fields.
      Assert.Equal(6, (int)left[0].Fields["Hours"]);
    }

    [Fact]
    public async Task UserQueriesFilterOnDeletedTypeKeyAndIds()
    {
      var users = _server.Get<IUserDatabase>();
      // Three users share key-1: a live one, a deleted one of the same type, and a live one of
      // another type.
      var live = await users.SaveAsync(ServerUser.CreateNew("Query", "key-1", "q1", null, null, null, null, null, null, null), default);
      var deleted = await users.SaveAsync(ServerUser.CreateNew("Query", "key-1", "q1", null, null, null, null, null, null, null).Delete(), default);
      var otherType = await users.SaveAsync(ServerUser.CreateNew("Other", "key-1", "q1", null, null, null, null, null, null, null), default);

      Assert.Equal(new[] { live.UserId }, (await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey("Query", "key-1"))).Select(u => u.UserId));
      Assert.Equal(new[] { deleted.UserId }, (await users.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted.WithUserTypeAndKey("Query", "key-1"))).Select(u => u.UserId));
      // Filtering by ids alone ignores type and key but still leaves out the deleted user.
      Assert.Equal(new[] { live.UserId, otherType.UserId }, (await users.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(live.UserId, deleted.UserId, otherType.UserId))).Select(u => u.UserId));
      // Removes the deleted row so that later queries on this type and key find nothing left from
      // this test.
      await users.DeleteAsync(deleted.UserId, default);
    }

    [Fact]
    public async Task DuplicateWindowsUsernamesAreRenamed()
    {
      // Three different sids share one username. The stored names must come back as one plain name
      // plus _old and _old1 suffixes.
      var sources = new[] { "S-1-5-21-101", "S-1-5-21-102", "S-1-5-21-103" }.Select(sid => new WindowsUser(sid, @"DOM\Twin"));
      var users = await _users.GetOrCreateUsers(sources, default);
      var stored = await _server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(users.Select(u => u.UserId).ToArray()));
      Assert.Equal(new[] { @"DOM\Twin_old", @"DOM\Twin", @"DOM\Twin_old1" }, stored.Select(u => u.Username));
    }
  }
}
