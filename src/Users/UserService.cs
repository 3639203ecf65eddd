/*
 * Deletes users together with the data that refers to them, and keeps stored Windows account names
 * in step with the directory. Deleting a user clears their timelines, server roles, team
 * memberships and temporary screenshots before the user record itself. The cleanup of deleted
 * users calls that same delete path until none are left. Display names are refreshed by searching
 * Active Directory by user principal name, with the name escaped before it goes into the LDAP
 * filter. Users with no domain get one prefixed to their username when the Windows user finder
 * resolves it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using IUserDatabase = Oblatix.ManicTime.Shared.Users.IUserDatabase;

namespace Oblatix.ManicTime.Server.Users
{
  public partial class UserService : IUserService
  {
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly DatabaseService _databaseService;
    private readonly AuditlogService _auditlogService;

    /// <summary>
    /// Fixed at true; nothing in this class ever switches user editing off.
    /// </summary>
    public bool CanEditUsers => true;

    public UserService(IUserDatabase userDatabase,
                       ServerRoleDatabase serverRoleDatabase,
                       TeamDatabase teamDatabase,
                       IWindowsUserFinder windowsUserFinder,
                       ITimelineService timelineService,
                       PasswordHasher passwordHasher,
                       ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
                       GlobalAppSettings globalAppSettings,
                       DatabaseService databaseService,
                       AuditlogService auditlogService)
    {
      _userDatabase = userDatabase;
      _windowsUserFinder = windowsUserFinder;
      _globalAppSettings = globalAppSettings;
      _serverRoleDatabase = serverRoleDatabase;
      _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
      _timelineService = timelineService;
      _teamDatabase = teamDatabase;
      _passwordHasher = passwordHasher;
      _databaseService = databaseService;
      _auditlogService = auditlogService;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
      var timelineIds = await _timelineService.GetTimelineIdsByUserAsync(userId, cancellationToken);

      if (timelineIds.Any())
      {
        // All timeline deletions start at once and are awaited as a group. If any of them throws,
        // WhenAll rethrows and none of the later steps run, so the user record stays in place.
        var timelineTasks = timelineIds.Select(x => _timelineService.DeleteTimelineAsync(x, cancellationToken));
        await Task.WhenAll(timelineTasks);
      }

      var serverRoles = await _serverRoleDatabase.GetServerRolesAsync(userId, cancellationToken);

      if (serverRoles.Any())
      {
        var deleteServerRoleTasks = serverRoles.Select(x => _serverRoleDatabase.DeleteServerRoleAsync(x, cancellationToken));
        await Task.WhenAll(deleteServerRoleTasks);
      }

      var teams = await _teamDatabase.GetTeamsAsync(userId, cancellationToken);

      foreach (var team in teams)
      {
        // Only teams that still list the user are rewritten. For example, UserIds [3, 7, 9] with
        // user 7 deleted is saved as [3, 9], and other teams are left untouched.
        if (team.UserIds.Contains(userId))
        {
          var usersWithoutDeleted = team.UserIds.Where(x => x != userId);
          await _teamDatabase.SaveAsync(team with { UserIds = usersWithoutDeleted.ToList() }, cancellationToken);
        }
      }

      await _screenshotsDiagnosticsService.DeleteTemporaryScreenshots(userId, cancellationToken);

      // The user record is removed only after everything that points to it has been cleared.
      await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
      // The loop ends only when no deleted user is returned. Each DeleteAsync call must therefore
      // stop that user from coming back, or the same user is fetched again and again.
      while (true)
      {
        var deletedUser = await _userDatabase.GetFirstDeletedUserAsync(cancellationToken);

        if (deletedUser == null)
          break;

        await DeleteAsync(deletedUser.Id, cancellationToken);
      }
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
      using var directoryEntry = new DirectoryEntry();

      // One searcher is reused for every user; only its Filter changes on each pass.
      using var directorySearcher = new DirectorySearcher(directoryEntry);

      var windowsUsers = users.Where(x => x.IdentityProvider == ManicTimeIdentityProviders.Windows);

      foreach (var windowsUser in windowsUsers)
      {
        // A username of user1 with domain domain1 gives the principal name user1@domain1.
        var userPrincipalName = $"{windowsUser.Username}@{windowsUser.Domain}";
        directorySearcher.Filter = $"(&(objectClass=user)(userPrincipalName={EscapeLdapFilterValue(userPrincipalName)}))";

        // A COMException from the directory only skips this user, and the loop moves on to the
        // next one.
        try
        {
          // FindOne blocks, so it runs on the thread pool. The token can stop the task before it
          // starts but cannot interrupt a search already under way.
          var searchResult = await Task.Run(() => directorySearcher.FindOne(), cancellationToken);

          if (searchResult == null)
            continue;

          var displayNames = searchResult.Properties["displayName"];
          // Only the first displayName value is used, and a value that is not a string counts as
          // missing.
          var displayName = displayNames.Count > 0 ? displayNames[0] as string : null;

          // A save happens only when the directory gives a non-empty name that differs from the
          // stored one.
          if (string.IsNullOrEmpty(displayName) || displayName == windowsUser.DisplayName)
            continue;

          await _userDatabase.SaveAsync(windowsUser with { DisplayName = displayName }, cancellationToken);
        }
        catch (COMException)
        {
        }
      }
    }

    /// <summary>
    /// Backslash, asterisk, parentheses and NUL are replaced by a backslash and their two-digit hex
    /// code, so the value cannot change the filter's structure. For example, a*b becomes a\2ab.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
      var builder = new StringBuilder(value.Length);

      foreach (var character in value)
      {
        switch (character)
        {
          case '\\':
            builder.Append(@"\5c");
            break;
          case '*':
            builder.Append(@"\2a");
            break;
          case '(':
            builder.Append(@"\28");
            break;
          case ')':
            builder.Append(@"\29");
            break;
          case '\0':
            builder.Append(@"\00");
            break;
          default:
            builder.Append(character);
            break;
        }
      }

      return builder.ToString();
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
      var users = await _userDatabase.GetAllUsersAsync(cancellationToken);

      // Only users with a null Domain are looked up; users that already have one keep their
      // username as it is.
      var usersWithoutDomain = users.Where(x => x.Domain == null).ToArray();

      // A new, empty bag is made for each run and passed to every FindUser call.
      var samAccountNames = new ConcurrentBag<string>();

      foreach (var user in usersWithoutDomain)
      {
        var wmiDomain = _windowsUserFinder.FindUser(user.Username, samAccountNames);

        if (wmiDomain != null)
        {
          user.Username = $@"{wmiDomain}\{user.Username}";
          await _userDatabase.SaveAsync(user, cancellationToken);
        }
      }
    }

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
  }
}
