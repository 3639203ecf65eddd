/*
 * Wraps ASP.NET Core Identity's PasswordHasher, passing one shared placeholder object where that
 * hasher takes a user.
 */
using Oblatix.ManicTime.Core.Security;
using Oblatix.ManicTime.Server.Services;
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security
{
  /// <summary>
  /// Salted password hashes, made and checked by ASP.NET Core Identity's hasher.
  /// </summary>
  [Service(typeof(PasswordHasher))]
  public class PasswordHasher : IPasswordHasher
  {
    private static readonly PasswordHasher<object> _hasher = new();
    private static readonly object _noUser = new();

    public string HashPassword(string password)
    {
      return _hasher.HashPassword(_noUser, password);
    }

    public bool VerifyPassword(string passwordHash, string password)
    {
      // A null hash or null password gives false without calling the hasher; SuccessRehashNeeded
      // also counts as a match, since only Failed is refused.
      return passwordHash != null && password != null &&
             _hasher.VerifyHashedPassword(_noUser, passwordHash, password) != PasswordVerificationResult.Failed;
    }
  }
}
