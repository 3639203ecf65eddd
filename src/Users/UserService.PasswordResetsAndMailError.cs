/*
 * Maintains password reset state and records mail errors for users held in the user database. Each
 * method loads users with a query that skips users marked as deleted, has the matched user object
 * return a changed copy, and saves that copy through _userDatabase. Each method runs inside a
 * profiler scope named after it.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Core.Security;
using Oblatix.ManicTime.Core.Tools;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly IPasswordHasher _passwordHasher;

        public UserService(
            IUserDatabase userDatabase,
            IPasswordHasher passwordHasher)
        {
            // The database is stored as given, while the hasher is checked with Ensure.NotNull.
            _userDatabase = userDatabase;
            _passwordHasher = Ensure.NotNull(passwordHasher, nameof(passwordHasher));
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false);

                // A user qualifies when a reset secret is set and either no reset date exists or
                // the local-time age of that date is over one day. For example, a date 25 hours
                // old gives about 1.04 days and is cleared, but exactly 24 hours gives 1.0 and is
                // kept.
                foreach (var user in users.Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || (DateTime.Now - a.PasswordResetDate.Value).TotalDays > 1.0)))
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<ServerUser> ResetPasswordHardAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ResetPasswordHardAsync", null))
            {
                // All three values must be non-empty, or the method throws before touching the
                // database.
                if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                    throw new ArgumentException("ResetPasswordHard arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

                // SingleOrDefault throws if type and key match more than one user.
                var user = users.SingleOrDefault();

                // A missing user yields null here, whereas SetMailErrorAsync throws in the same
                // case.
                if (user == null)
                    return null;
                
                // Only hashes reach the user object: the password goes through the injected
                // hasher, and the token and cookie secret go through HashHelper.
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var userToken = HashHelper.ComputeHash(manicTimeUser.Token);
                var userCookieSecret = HashHelper.ComputeHash(manicTimeUser.CookieSecret);

                var result = user.ResetPasswordHard(passwordHash, userToken, userCookieSecret);

                return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync", null))
            {
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(new[] {userId}),
                    cancellationToken).ConfigureAwait(false);

                var user = users.SingleOrDefault();

                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");

                // Only ManicTime-type users with a non-empty LockSecret accept a mail error. Any
                // other user causes a throw and nothing is saved.
                if (user.UserType != "ManicTime")
                    throw new InvalidOperationException("Invalid user type");

                if (string.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");

                // SetMailError returns the changed user, so the result must be reassigned before
                // saving.
                user = user.SetMailError(mailError);

                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
