using System;

namespace Oblatix.ManicTime.Shared.Users
{
  /// <summary>
  /// A stored user. Each change gives a changed copy, which the user database then saves.
  /// </summary>
  public record ServerUser
  {
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; set; }
    public string? DisplayName { get; init; }
    public string? Domain { get; init; }
    public string? Email { get; init; }
    public string? Initials { get; init; }
    public string? PasswordHash { get; init; }
    public int? PasswordClientVersion { get; init; }
    public string? LockSecret { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? DefaultPagesJson { get; init; }
    public string? MailError { get; init; }
    public bool Deleted { get; init; }

    public int Id => UserId;

    public string? Name => DisplayName;

    public string IdentityProvider => UserType;

    public static ServerUser CreateNew(string userType, string userKey, string username, string? name, string? email, string? initials,
                                       string? passwordHash, string? lockSecret, int? passwordClientVersion, string? defaultPagesJson)
    {
      return new ServerUser
      {
        UserType = userType,
        UserKey = userKey,
        Username = username,
        DisplayName = name,
        Email = email,
        Initials = initials,
        PasswordHash = passwordHash,
        LockSecret = lockSecret,
        PasswordClientVersion = passwordClientVersion,
        DefaultPagesJson = defaultPagesJson
      };
    }

    public ServerUser Update(string username, string? name)
    {
      return this with { Username = username, DisplayName = name };
    }

    /// <summary>
    /// A locked account can't sign in until it is unlocked with the lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret)
    {
      return this with { LockSecret = lockSecret };
    }

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret)
    {
      return this with { PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret, LockSecret = null };
    }

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
    {
      return this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };
    }

    /// <summary>
    /// New credentials; the pending reset is used up.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret)
    {
      return (this with { PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret }).RemoveResetPassword();
    }

    /// <summary>
    /// New credentials whatever state the account is in: any lock and any pending reset are voided.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret)
    {
      return ResetPassword(passwordHash, token, cookieSecret) with { LockSecret = null };
    }

    public ServerUser RemoveResetPassword()
    {
      return this with { PasswordResetSecret = null, PasswordResetDate = null };
    }

    public ServerUser SetMailError(string? mailError)
    {
      return this with { MailError = mailError };
    }

    /// <summary>
    /// The account stays, but its password, token and cookie secret are gone, so nobody can sign
    /// in with it.
    /// </summary>
    public ServerUser Deactivate()
    {
      return this with { PasswordHash = null, Token = null, CookieSecret = null };
    }

    public ServerUser Delete()
    {
      return this with { Deleted = true };
    }
  }
}
