/*
 * Passes each user source through GetOrCreateUserAsync in order, collecting the resulting server
 * users, then tidies the whole user table before returning them. Windows users whose usernames
 * differ only in case are renamed so that one keeps the name, the batch is re-read so callers see
 * the final usernames, each name is refreshed through UpdateNameFromActiveDirectoryAsync, and
 * references of every user marked as deleted are removed. These steps share only the user
 * database, and the rename must precede the re-read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
  public partial class UserService : IUserService
  {
    public async Task<ServerUser[]> GetOrCreateUsers(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
      using (Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUsers)))
      {
        var result = new List<ServerUser>();

        foreach (var userSource in userSources)
        {
          var getOrCreateResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
          result.Add(getOrCreateResult.ServerUser);
        }

        // Duplicates are renamed, and the users read again, before names are refreshed and deleted
        // accounts are cleared, so those steps and the result see the final usernames.
        await RenameDuplicateUsernames(cancellationToken).ConfigureAwait(false);
        // The re-read skips users marked as deleted, so a batch user in that state is absent from
        // it.
        var renamed = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(result.Select(u => u.UserId).ToArray()), cancellationToken).ConfigureAwait(false);
        // Maps each collected user to its re-read copy, keeping the order of the sources. Single
        // throws if a user is missing from the re-read or appears in it more than once.
        result = result.Select(u => renamed.Single(r => r.UserId == u.UserId)).ToList();
        await UpdateNamesFromActiveDirectory(result, cancellationToken).ConfigureAwait(false);
        await RemoveAllDeletedUserReferences(cancellationToken).ConfigureAwait(false);

        return result.ToArray();
      }
    }

    private async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
    {
      using (Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllDeletedUserReferences)))
      {
        // Covers every user marked as deleted, not only those in this batch.
        foreach (var user in await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false))
          await RemoveAllUserReferencesAsync(user.UserId, cancellationToken);
      }
    }

    private async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
      using (Profiler.Task(nameof(UserService) + "." + nameof(UpdateNamesFromActiveDirectory)))
      {
        foreach (var user in users)
          await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
      using (Profiler.Task(nameof(UserService) + "." + nameof(RenameDuplicateUsernames)))
      {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Only Windows users are considered, grouped by username ignoring case, and only groups
        // with more than one member are kept.
        var usernameToUsers = users.Where(u => u.UserType == "Windows")
          .GroupBy(a => a.Username, StringComparer.InvariantCultureIgnoreCase)
          .ToDictionary(a => a.Key, a => a.ToArray())
          .Where(p => p.Value.Length > 1);
        foreach (var usernameAndUsers in usernameToUsers)
        {
          var windowsUser = _windowsUserFinder.Find(usernameAndUsers.Key);
          // The user whose UserKey matches the Windows account found for that name keeps it. If
          // there is no such account or no match, the first in the group keeps it.
          var activeUser = windowsUser != null
            ? usernameAndUsers.Value.SingleOrDefault(a => a.UserKey == windowsUser.UserKey) ?? usernameAndUsers.Value[0]
            : usernameAndUsers.Value[0];
          var index = 0;

          foreach (var anotherUser in usernameAndUsers.Value.Where(u => u.UserId != activeUser.UserId))
          {
            // For three users named "bob", the two that are not kept become "bob_old" and
            // "bob_old1".
            var userName = anotherUser.Username + "_old" + (index == 0 ? "" : index.ToString());
            await _userDatabase.SaveAsync(anotherUser.Update(userName, anotherUser.DisplayName), cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteInfo($"User with id {anotherUser.UserId} renamed from {anotherUser.Username} to {userName}.");
            index++;
          }
        }
      }
    }
  }
}
