/*
 * Keeps a stored user's names in step with the matching Windows account, and removes the records
 * tied to a user id. The name update looks the account up by the user's key and fetches its
 * details with a 30-second limit. It saves only when the display name or the username differs. The
 * removal clears timelines, server roles, team memberships, work-time settings and screenshots
 * before deleting the user row, then empties that user's scoped settings. Both methods run inside
 * a profiling scope.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    [Service(typeof(IUserService))]
    public partial class UserService : IUserService
    {
        public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using (Oblatix.ManicTime.Shared.Profiling.Profiler.Task("UserService.UpdateNameFromActiveDirectory", null))
            {
                // If no Windows account matches the user's key, the method ends without saving
                // anything.
                var windowsUser = _windowsUserFinder.FindBySecurityId(user.UserKey);
                if (windowsUser != null)
                {
                    var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                    // Null details leave userName null, so only a username difference can trigger
                    // a save.
                    var userName = userDetails?.Name;

                    // It's possible not to have a name
                    if ((userName != null && user.DisplayName != userName) || user.Username != windowsUser.Username)
                    {
                        // Falling back to the current display name keeps it when the directory
                        // gives no name. For example, a changed username with no name saves the
                        // new username and the old display name.
                        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userName ?? user.DisplayName), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        public async Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken)
        {
            using (Oblatix.ManicTime.Shared.Profiling.Profiler.Task("UserService.RemoveAllUserReferences", null))
            {
                await DeleteUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Only teams that list the id among their members are rewritten.
                    if (team.Members.Any(a => a.UserId == userId))
                    {
                        await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
                    }
                }

                await DeleteCustomWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

                await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

                // Settings under the "User" scope for this id are opened through an updater.
                using (var settings = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", userId.ToString()) }, null, cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in settings.GetAllRootKeys())
                    {
                        settings.Delete(key);
                    }

                    // The deletions of each root key are written only here; nothing is stored if
                    // the scope is left before this call.
                    await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
