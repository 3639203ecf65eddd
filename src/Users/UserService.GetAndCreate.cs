/*
 * Maps external user sources to stored server users: each is looked up by user type and key among
 * records not marked as deleted, and a missing one is created or an existing one has its username
 * synced. Lookup and create for one identity run while holding a lock on that type-and-key string.
 * ManicTime-type users are never created implicitly; they come only from CreateUserAsync, which
 * checks its input and stores a decoded lock secret. GetAsync is a read-only lookup that takes no
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Sources are processed one after another in input order, so the result array lines up
        /// with the input; an empty sequence returns an empty array, and a source listed twice
        /// yields the same stored user twice.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
            var result = new List<ServerUser>();
            foreach (var userSource in userSources)
            {
                var userResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                result.Add(userResult.ServerUser);
            }
            return result.ToArray();
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
            // The lock is taken before the query and held until the method returns, so the check
            // for an existing record and the save of a new one happen under it.
            using var userLock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            var userQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(userQuery, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no record matches and throws if more than one
            // non-deleted record shares this type and key.
            var user = users.SingleOrDefault();
            if (user == null)
            {
                // This compares the exact runtime type, so only a ManicTimeUser itself throws
                // here; a ManicTime account must already exist, having been made through
                // CreateUserAsync.
                if (userSource.GetType() == typeof(ManicTimeUser))
                {
                    throw new UserNotFoundException();
                }
                using (Profiler.Task("CreateUser"))
                {
                    var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                    user = ServerUser.CreateNew(
                        userSource.UserType,
                        userSource.UserKey,
                        username: userSource.Username ?? "",
                        name: userDetails.Name ?? "",
                        email: null,
                        initials: null,
                        passwordHash: null,
                        lockSecret: null,
                        passwordClientVersion: null,
                        defaultPagesJson: null);
                    user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                    // The flag is false for a record just created and true at the end for one that
                    // already existed.
                    return new GetOrCreateUserResult(user, false);
                }
            }
            else
            {
                // A null source username counts as an empty string, matching how it is stored on
                // creation, so null against a stored "" saves nothing; "bob" against a stored
                // "robert" saves the new username and keeps the stored name.
                if (user.Username != (userSource.Username ?? ""))
                {
                    user = await _userDatabase.SaveAsync(
                        user.Update(username: userSource.Username ?? "", user.Name),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            return new GetOrCreateUserResult(user, true);
        }

        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetAsync");
            var userQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(userQuery, cancellationToken).ConfigureAwait(false);
            // This runs the same query as GetOrCreateUserAsync but creates nothing and returns
            // null when no record matches.
            return users.SingleOrDefault();
        }

        public async Task<ServerUser?> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.CreateUserAsync");
            // A direct cast, so any other IUserSource type throws InvalidCastException before
            // validation.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                string.IsNullOrEmpty(manicTimeUser.Username) ||
                !manicTimeUser.ValidateEmail())
            {
                throw new ArgumentException("CreateUser arguments are invalid or misssing.");
            }
            // The lock secret is stored decoded, as LockUserAsync stores it, so UnlockUserAsync
            // matches the same secret.
            var decodedLockSecret = Encryption.DecodeLockSecret(manicTimeUser.LockSecret);
            // The user type is fixed to "ManicTime", which makes this record one that
            // GetOrCreateUserAsync finds, not one it creates.
            var serverUser = ServerUser.CreateNew(
                "ManicTime",
                manicTimeUser.UserKey,
                username: manicTimeUser.Username,
                name: manicTimeUser.DisplayName,
                email: null,
                initials: null,
                passwordHash: null,
                lockSecret: decodedLockSecret,
                passwordClientVersion: 1,
                defaultPagesJson: null);
            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            return serverUser;
        }
    }
}
