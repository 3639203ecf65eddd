/*
 * Removes what belongs to a user and marks the user deactivated: their user-scoped custom work
 * times in the app settings, the timelines they own, and their database record. Each method works
 * on its own and none calls another, so the caller decides the order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
namespace Oblatix.ManicTime.Server.Users
{
  public partial class UserService : IUserService
  {
    public async Task SyncCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
    {
      // The snapshot is read only to pick an updater: OpenIdConnect with multitenancy enabled gets
      // the general updater, and every other setup gets the global-scope one. Both are acquired
      // with CancellationToken.None, so the passed token is honoured only at commit.
      var snapshot = _globalAppSettings.GetSnapshot(null, false);
      using (var appSettingsUpdater =
        GlobalAppSettingsExtensions.AuthenticationType(snapshot) == "OpenIdConnect" &&
        snapshot.Get<bool>("multitenancy.enabled")
          ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
          : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
      {
        var customWorkTimes = appSettingsUpdater.GetWorkTimeCustomWorkTime();
        var customWorkTimesToDelete =
          customWorkTimes.Where(_ => _.Scope == CustomWorkTimeScope.User && _.UserId == userId)
            .ToArray();
        // Changes are written and committed only when something matched, so a user with no custom
        // work times leaves the settings untouched.
        if (customWorkTimesToDelete.Any())
        {
          customWorkTimes.RemoveRange(customWorkTimesToDelete);
          appSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes); 
          await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
      }
    }
    public async Task DeleteUserTimelines(int userId, CancellationToken cancellationToken)
    {
      var timelines =
        (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .Where(_ => _.OwnerId == userId);

      // Deletions are awaited one at a time, so a failure midway keeps the earlier deletions and
      // skips the rest.
      foreach (var timeline in timelines)
      {
        await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
      }
    }

    public async Task<ServerUser?> DeactivateUser(
      ServerUser serverUser,
      CancellationToken cancellationToken)
    {
      ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(
        serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);

      // SingleOrDefault throws if more than one non-deleted user shares the type and key. If none
      // matches, null is returned and nothing is saved.
      ServerUser? user = users.SingleOrDefault();
      if (user == null)
      {
        return null;
      }

      // The caller gets the saved result of Deactivate, not the instance that was passed in.
      var deactivatedUser = user.Deactivate();
      return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
  }
}
