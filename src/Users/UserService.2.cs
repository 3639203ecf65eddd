using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Program;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.Framework.DataBinding;
using Oblatix.ManicTime.Properties;
using Oblatix.ManicTime.Server.FileCacheExtensions;
using Oblatix.ManicTime.Server.FileCaching;
using Oblatix.ManicTime.Shared.Activities;
using Oblatix.ManicTime.Shared.Preferences;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Utilities;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser,
          CancellationToken cancellationToken)
        {
            return await _userDatabase.SaveAsync(
              new ServerUser(manicTimeUser, new PasswordReset(manicTimeUser.PasswordResetSecret), Timestamp.UtcNow),
              cancellationToken);
        }

        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
          CancellationToken cancellationToken)
        {
            var serverUser = await _userDatabase.SingleOrDefaultAsync(
              UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserNames(manicTimeUser.UserName),
              cancellationToken);
            // With no undeleted user of that name, this falls back to a normal reset that saves a
            // new user.
            if (serverUser == null)
            {
                return await ResetPasswordAsync(manicTimeUser, cancellationToken);
            }

            // A hard reset keeps the stored id, database version, preferences, statistics and
            // settings. It takes new credentials and secrets from the given user, clears the mail
            // error and voids any pending reset.
            serverUser = new ServerUser(
              serverUser.Id,
              serverUser.DatabaseVersion,
              manicTimeUser.Password,
              manicTimeUser.Token,
              manicTimeUser.CookieSecret,
              manicTimeUser.LockSecret,
              manicTimeUser.PasswordResetSecret,
              manicTimeUser.DisplayName ?? serverUser.DisplayName,
              serverUser.Preferences,
              PasswordReset.Invalidated,
              serverUser.Deleted,
              "",
              serverUser.ActivityStatistics.ReplaceBy(ActivityStatistics.TimelineIntervals),
              serverUser.Started,
              serverUser.Modified,
              serverUser.CreatedModified,
              serverUser.TimelinePublicSettings,
              null,
              null,
              null,
              serverUser.WearableAccessFlags,
              serverUser.WearableToken,
              serverUser.Email,
              serverUser.WorkHours,
              serverUser.CustomWorkHours,
              serverUser.Language,
              serverUser.EmailReportSettings,
              serverUser.UseOfflineTracker,
              serverUser.LoginSettings);
            return await _userDatabase.SaveAsync(serverUser, cancellationToken);
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            // The cutoff is now minus the reset lifetime. For example, with a lifetime of 60
            // minutes at 12:00 the cutoff is 11:00, and every user the query returns for it is
            // invalidated.
            var users = await _userDatabase.GetAsync(
              UserDatabaseQuery.AllNotMarkedAsDeleted.NotInactivatedInTheLast(
                  Timestamp.UtcNow.AddMinutes(-UserSettings.Default.PasswordResetLifetimeInMinutes)),
              cancellationToken);
            await _userDatabase.SaveAsync(users.Select(a => a.Invalidate()), cancellationToken);
        }

        public async Task SetMailErrorAsync(
          int userId,
          string mailError,
          CancellationToken cancellationToken)
        {
            var user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId),
                cancellationToken)).SingleOrDefault();

            // An unknown or deleted user id is ignored, with no error.
            if (user != null)
            {
                await _userDatabase.SaveAsync(user.SetMailError(mailError), cancellationToken);
            }
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UpdateNameFromActiveDirectory");

            // Without a name there is no account name to search for, so the directory is never
            // opened.
            if ((user.Name ?? "").Length == 0)
            {
                return;
            }

            using var directories = await SystemDirectory.GetDirectoriesAsync();

            var query = new UserPrincipal(directories.Context) { SamAccountName = user.Name };
            var searcher = new PrincipalSearcher(query);

            // Only the directory error with this one code is swallowed, and the display name is
            // then left unchanged. Any other exception propagates to the caller.
            try
            {
                // A user that is not found, or one with no display name, leaves the stored name as
                // it is.
                if ((searcher.FindOne() as UserPrincipal)?.DisplayName is string name)
                {
                    await _userDatabase.SaveAsync(
                        user.SetDisplayName(name),
                        cancellationToken);
                }
            }
            catch (DirectoryServicesCOMException ex) when (ex.ErrorCode == -2147023569)
            {
                return;
            }

            return;
        }

        private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            await _auditlogService.RemoveEntriesAsync(userId, cancellationToken);

            var sharedTimelineInviteIds = await _databaseService.Database.TimelineSharingInfos
              .Where(ti => ti.UserId == userId).Select(ti => ti.Id)
              .ToArrayAsync(cancellationToken);

            // Collect the sharing-info ids before the sharing infos are deleted, because the
            // invites are found only through those ids; with the steps swapped the invites would
            // be left behind.
            await _databaseService.Database.SharedTimelineInvites
              .Where(sti => sharedTimelineInviteIds.Contains(sti.TimelineSharingInfoId))
              .DeleteFromQueryAsync(cancellationToken);

            await _databaseService.Database.TimelineSharingInfos
              .Where(tsi => tsi.UserId == userId)
              .DeleteFromQueryAsync(cancellationToken);

            // Every purge is started before any is awaited, so they all run at the same time. The
            // loop waits for them in order, and a failure surfaces only when that task's turn
            // comes, while later purges may still be running.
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
            // DeleteAsync returns the removed entries, so the timeline of each one can be purged
            // afterwards.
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

            var query = new LegacyTimelineDatabaseQuery<int>(
              new Timeline.DatabaseQuery().AllPrimaryByUserIds(userId),
              a => a.Id);

            // Primary timelines are deleted before secondary ones, and each deletion is awaited
            // before the next begins.
            foreach (var timelineId in await timelineDatabase.GetAsync(query, cancellationToken))
            {
                await _timelineService.DeleteAsync(timelineId, cancellationToken);
            }

            query = new LegacyTimelineDatabaseQuery<int>(
              new Timeline.DatabaseQuery().OnlySecondaryTimelinesByUserIds(userId),
              a => a.Id);

            foreach (var timelineId in await timelineDatabase.GetAsync(query, cancellationToken))
            {
                await _timelineService.DeleteAsync(timelineId, cancellationToken);
            }
        }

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
            // The purge and the timeline scan run before the user is invalidated, so the returned
            // user is saved only after both have finished.
            await _databaseService.PurgeAll(serverUser.Id, cancellationToken);
            await _timelineService.ScanAllTimelines(serverUser.Id, cancellationToken);
            return await _userDatabase.SaveAsync(serverUser.Invalidate(), cancellationToken);
        }

        public async Task RemoveAllAsync(
          int userId,
          CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.Delete");

            var user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId),
                cancellationToken)).SingleOrDefault();

            // The user is marked as deleted first, before any sharing data, work-time settings or
            // timelines are removed.
            if (user != null && !user.Deleted)
            {
                await _userDatabase.SaveAsync(user.Delete(), cancellationToken);
            }

            // These cleanups run even when no undeleted user matched the id, so references left by
            // an earlier partial removal are still cleared.
            await RemoveAllUserReferencesAsync(userId, cancellationToken);
            await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken);
            await DeleteUserTimelinesAsync(userId, cancellationToken);
        }
    }
}
