/*
 * Local account data as an IUserSource: its type is the local identity provider and its key the
 * lower-cased username. Every value is fixed at construction except PasswordResetDate. User
 * details come from the given display name with no lookup, so the timeout and token aren't used.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users
{
  /// <summary>
  /// A local account of the server, keyed by its lower-cased username (an e-mail address), with the
  /// secrets that the caller sends for it.
  /// </summary>
  public class ManicTimeUser : IUserSource
  {
    public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret)
    {
      Username = username;
      DisplayName = displayName;
      Password = password;
      Token = token;
      CookieSecret = cookieSecret;
      LockSecret = lockSecret;
      PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => ManicTimeIdentityProviders.ManicTime;

    public string UserKey => Username?.ToLower();

    public string Username { get; }

    public string? DisplayName { get; }

    public string? Password { get; }

    public string? Token { get; }

    public string? CookieSecret { get; }

    public string? LockSecret { get; }

    public string? PasswordResetSecret { get; }

    public DateTime? PasswordResetDate { get; set; }

    public bool ValidateEmail()
    {
      // Only checks that the username parses as a mail address; no mail is sent.
      return MailAddress.TryCreate(Username, out _);
    }

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
      return Task.FromResult(new UserDetails(DisplayName));
    }
  }
}
