/*
 * Declares the server's user operations: creating and finding users, locking and unlocking them,
 * deactivating and deleting them with their references and timelines, password resets, and name
 * updates from the Windows directory. Callers describe a user through an IUserSource made by
 * CreateUserSource instead of passing its fields.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
  public interface IUserService
  {
    bool CanEditUsers { get; }

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// SupportedOSPlatform makes the platform analyzer warn when these are called without a Windows
    /// check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    [SupportedOSPlatform("windows")]
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every argument after username defaults to null, so callers name only the secrets they need,
    /// as the tests do with lockSecret.
    /// </summary>
    IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null,
                                 string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null);

    Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);

    Task RemoveAllAsync(int userId, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsers(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser?> CreateUserAsync(IUserSource user, CancellationToken cancellationToken);

    /// <summary>
    /// The test fixture makes a local user by calling CreateUserAsync and then this with the same
    /// lock secret.
    /// </summary>
    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

    Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

    Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

    /// <summary>
    /// In the tests this replaces both the stored username and the display name with what the
    /// directory gives for the user's security id.
    /// </summary>
    Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken);

    Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken);

    Task SyncCustomWorkTimesAsync(int userId, CancellationToken cancellationToken);

    Task DeleteUserTimelines(int userId, CancellationToken cancellationToken);

    Task<ServerUser?> DeactivateUser(ServerUser serverUser, CancellationToken cancellationToken);
  }
}
