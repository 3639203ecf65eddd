/*
 * Deactivates users, removes a user and the data tied to them, and refreshes a user's display name
 * from the Windows directory. RemoveAllAsync first marks the user as deleted and then runs three
 * cleanup steps in a fixed order. Those steps remove audit entries, sharing records and invites,
 * then custom work-time settings, then primary and secondary timelines. Several steps pass
 * timeline ids to _databaseService.PurgeAllIfNeeded. DeactivateAsync purges and rescans the user's
 * data before it saves the deactivated user.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.FileCaching;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Utilities;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UpdateNameFromActiveDirectory");

            // A null or empty name returns at once, so the directory is never opened for such
            // users.
            if ((user.Name ?? "").Length == 0)
            {
                return;
            }

            using var directories = await SystemDirectory.GetDirectoriesAsync();

            // The principal acts as a query-by-example, matching the account whose SamAccountName
            // equals user.Name.
            using var query = new UserPrincipal(directories.Context) { SamAccountName = user.Name };
            using var searcher = new PrincipalSearcher(query);

            try
            {
                using var found = searcher.FindOne();
                // The name is saved only when the match is a UserPrincipal with a non-null
                // DisplayName; Update keeps the existing Username and replaces only the name.
                if ((found as UserPrincipal)?.DisplayName is string name)
                {
                    await _userDatabase.SaveAsync(
                        user.Update(user.Username, name),
                        cancellationToken);
                }
            }
            catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == -2147023569)
            {
                // A directory COM error with exactly this code ends the method without saving,
                // while any other error code still propagates.
                return;
            }

            return;
        }

        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            await _auditlogService.RemoveEntriesAsync(userId, cancellationToken);

            // The sharing-info ids are read before those rows are deleted, because invites are
            // found only through TimelineSharingInfoId and could not be located afterwards.
            var timelineSharingInfoIds = await _databaseService.Database.TimelineSharingInfos
              .Where(ti => ti.UserId == userId).Select(ti => ti.Id)
              .ToArrayAsync(cancellationToken);

            await _databaseService.Database.SharedTimelineInvites
              .Where(sti => timelineSharingInfoIds.Contains(sti.TimelineSharingInfoId))
              .DeleteFromQueryAsync(cancellationToken);

            await _databaseService.Database.TimelineSharingInfos
              .Where(tsi => tsi.UserId == userId)
              .DeleteFromQueryAsync(cancellationToken);

            // ToArray starts every purge before any is awaited, so the purges run concurrently; if
            // one fails, the loop below throws and the remaining tasks are left unobserved.
            var tasks =
              (await _databaseService.Database.Timelines
                .Where(t => t.UserId == userId)
                .Select(t => t.Id)
                .ToArrayAsync(cancellationToken))
              .Select(t => _databaseService.PurgeAllIfNeeded(t, cancellationToken))
              .ToArray();

            foreach (var task in tasks)
            {
                await task;
            }
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            // DeleteAsync returns the removed settings, and each removed setting's TimelineId is
            // purged in turn.
            var list = await FileCache.CustomWorkTimeSettings.DeleteAsync(a => a.UserId == userId, cancellationToken);
            foreach (var item in list)
            {
                await _databaseService.PurgeAllIfNeeded(item.TimelineId, cancellationToken);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("DeleteUserTimelines");
            using var timelineDatabase = await _databaseService.Timelines.CreateAsync(cancellationToken);

            // Primary timelines are deleted before secondary ones, and each timeline is deleted
            // one at a time through _timelineService.
            var query = new LegacyTimelineDatabaseQuery<int>(
              new Timeline.DatabaseQuery().AllPrimaryByUserIds(userId),
              a => a.Id);

            foreach (var timelineId in await timelineDatabase.GetAsync(query, cancellationToken))
            {
                await _timelineService.DeleteTimelineAsync(timelineId, cancellationToken);
            }

            query = new LegacyTimelineDatabaseQuery<int>(
              new Timeline.DatabaseQuery().OnlySecondaryTimelinesByUserIds(userId),
              a => a.Id);

            foreach (var timelineId in await timelineDatabase.GetAsync(query, cancellationToken))
            {
                await _timelineService.DeleteTimelineAsync(timelineId, cancellationToken);
            }
        }

        /// <summary>
        /// All arguments are passed unchanged to a new ManicTimeUser, and any argument that is left
        /// out is passed as null.
        /// </summary>
        public IUserSource CreateUserSource(
          string username,
          string displayName = null,
          string password = null,
          string token = null,
          string cookieSecret = null,
          string lockSecret = null,
          string passwordResetSecret = null)
        {
            return new ManicTimeUser(
              username,
              displayName,
              password,
              token,
              cookieSecret,
              lockSecret,
              passwordResetSecret);
        }

        public async Task<ServerUser> DeactivateAsync(
          ServerUser serverUser,
          CancellationToken cancellationToken)
        {
            // The purge and the rescan both use the user id and run before the deactivated user is
            // saved, so a failure in either one leaves the user still active.
            await _databaseService.PurgeAll(serverUser.Id, cancellationToken);
            await _timelineService.ScanAllTimelines(serverUser.Id, cancellationToken);
            return await _userDatabase.SaveAsync(serverUser.Deactivate(), cancellationToken);
        }

        public async Task RemoveAllAsync(
          int userId,
          CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.Delete");

            // SingleOrDefault returns null when no undeleted user has this id and throws if more
            // than one matches.
            var user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId),
                cancellationToken)).SingleOrDefault();

            if (user != null && !user.Deleted)
            {
                await _userDatabase.SaveAsync(user.Delete(), cancellationToken);
            }

            // The cleanup runs even when no user was found, so leftover data of a user who is
            // already marked deleted is still removed.
            await RemoveAllUserReferencesAsync(userId, cancellationToken);
            await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken);
            await DeleteUserTimelinesAsync(userId, cancellationToken);
        }
    }
}
