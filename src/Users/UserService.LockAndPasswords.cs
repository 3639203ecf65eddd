/*
 * Lock, unlock, forgotten-password and password-reset operations for a stored user. Each method
 * first checks that the needed input fields are present, then loads the one non-deleted user that
 * matches the caller's user type and key. It checks a secret, applies the state change on that
 * stored user, and saves it. Each method returns the saved user, or null when no user matches or
 * the check fails. For a reset to succeed, ForgetPasswordAsync must first store a reset secret.
 * That secret must then come back in matching encoded form to ResetPasswordAsync.
 */
using System;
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
		/// Unlocks user using given password, token and cookie secret.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>Unlocked user.</returns>
		public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
		{
			using (Profiler.Task("UserService.UnlockUserAsync"))
			{
				// The cast throws InvalidCastException for any IUserSource that is not a
				// ManicTimeUser. All four fields must be non-empty before any database call is
				// made.
				var manicTimeUser = (ManicTimeUser)user;
				if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
					|| string.IsNullOrEmpty(manicTimeUser.Password)
					|| string.IsNullOrEmpty(manicTimeUser.Token)
					|| string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("UnlockUser arguments are missing.");
				}

				var dbUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken: cancellationToken)
					.ConfigureAwait(false);
				// SingleOrDefault yields null when no non-deleted user matches, and throws when
				// more than one does.
				var dbUser = dbUsers.SingleOrDefault();

				// A stored user without a lock secret has nothing to unlock, so the method falls
				// through to return null.
				if (dbUser != null && dbUser.LockSecret != null)
				{
					// The comparison is done in encoded form: the stored lock secret is encoded
					// and compared with the string the caller sent. A mismatch returns null rather
					// than throwing.
					if (Encryption.EncodeLockSecret(dbUser.LockSecret) == manicTimeUser.LockSecret)
					{
						// The password is hashed before it reaches the stored user. Token and
						// cookie secret arrive encoded and are decoded before Unlock.
						var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
						var decodedToken = Encryption.DecodeLockSecret(manicTimeUser.Token);
						var decodedSecret = Encryption.DecodeLockSecret(manicTimeUser.CookieSecret);
						var unlockedUser = dbUser.Unlock(hashedPassword, decodedToken, decodedSecret);
						// The caller gets the user returned by SaveAsync, not the in-memory
						// unlockedUser.
						return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Locks a user using the given lock secret.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <param name="cancellationToken">cancellationToken.</param>
		/// <returns>The user with lock secret.</returns>
		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				var manicTimeUser = (ManicTimeUser)user;
				if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
				{
					throw new ArgumentException("LockUser arguments are missing.");
				}

				var dbUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken: cancellationToken)
					.ConfigureAwait(false);
				var dbUser = dbUsers.SingleOrDefault();
				// No existing lock secret is checked here, so an already locked user is passed the
				// new decoded secret as well.
				if (dbUser != null)
				{
					var decodedSecret = Encryption.DecodeLockSecret(manicTimeUser.LockSecret);
					var lockedUser = dbUser.Lock(decodedSecret);
					return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
				}

				return null;
			}
		}

		/// <summary>
		/// Prepares a service user for forget password action using the given user.
		/// </summary>
		/// <param name="manicTimeUser">The user.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>The service user for forget password action.</returns>
		public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
		{
			using (Profiler.Task("UserService.ForgetPasswordAsync"))
			{
				// Rejecting a null PasswordResetDate here is what makes the later .Value access
				// succeed.
				if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
				{
					throw new ArgumentException("ForgetPassword arguments are missing.");
				}

				var dbUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken: cancellationToken)
					.ConfigureAwait(false);
				var dbUser = dbUsers.SingleOrDefault();
				// A user with a null or empty lock secret can start a password reset. A locked
				// user gets null.
				if (dbUser != null && string.IsNullOrEmpty(dbUser.LockSecret))
				{
					var dbUserWithPasswordReset = dbUser.ForgetPassword(Encryption.DecodeLockSecret(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
					return await _userDatabase.SaveAsync(dbUserWithPasswordReset, cancellationToken).ConfigureAwait(false);
				}

				return null;
			}
		}

		/// <summary>
		/// Resets password using given password, token and cookie secret.
		/// </summary>
		/// <param name="manicTimeUser">The user.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>The user with the new token.</returns>
		public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
		{
			using (Profiler.Task("UserService.ResetPasswordAsync"))
			{
				if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
					|| string.IsNullOrEmpty(manicTimeUser.Password)
					|| string.IsNullOrEmpty(manicTimeUser.Token)
					|| string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("ResetPassword arguments are missing.");
				}

				var dbUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken: cancellationToken)
					.ConfigureAwait(false);
				var dbUser = dbUsers.SingleOrDefault();
				// This uses the same encode-and-compare check as unlocking, but against the stored
				// PasswordResetSecret. It therefore only succeeds after ForgetPasswordAsync has
				// saved a reset secret.
				if (dbUser != null && dbUser.PasswordResetSecret != null && Encryption.EncodeLockSecret(dbUser.PasswordResetSecret) == manicTimeUser.PasswordResetSecret)
				{
					var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
					var decodedToken = Encryption.DecodeLockSecret(manicTimeUser.Token);
					var cookieSecret = Encryption.DecodeLockSecret(manicTimeUser.CookieSecret);
					// ResetPassword receives the same three prepared values as Unlock: the hashed
					// password plus the decoded token and cookie secret.
					var unlockedUser = dbUser.ResetPassword(hashedPassword, decodedToken, cookieSecret);
					return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
				}

				return null;
			}
		}
	}
}
