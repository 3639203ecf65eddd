/*
 * Checks a local account's username and password, then signs the caller in with a cookie for the
 * web login or with a bearer token for the password grant. Both actions use FindUnlockedUserAsync.
 * It finds a not-deleted account by its lower-cased key, skips locked ones and verifies the
 * password hash. Both also use CreatePrincipal, which builds an identity whose name identifier is
 * the user key. Only the cookie path stores something first: a hash of a fresh random secret on
 * the user record. The plain secret then goes into the cookie as an extra claim.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Authentication
{
  /// <summary>
  /// Sign-in of local accounts: a cookie for the web pages, a bearer token for the password grant.
  /// </summary>
  public class LoginController : Controller
  {
    /// <summary>
    /// Claim type under which the cookie carries the plain cookie secret.
    /// </summary>
    private const string HashClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/hash";
    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;

    public LoginController(IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
      _userDatabase = userDatabase;
      _passwordHasher = passwordHasher;
    }

    /// <summary>
    /// Each sign-in stores a new cookie secret, which ends the cookies of earlier sign-ins.
    /// </summary>
    [HttpPost("ui-api/login")]
    public async Task<IActionResult> Login([FromForm] string username, [FromForm] string password, CancellationToken cancellationToken)
    {
      var user = await FindUnlockedUserAsync(username, password, cancellationToken);
      if (user == null)
        return Unauthorized();

      // 32 random bytes give a 64-character hex secret; only its hash is saved on the user, while
      // the plain value goes into the cookie.
      var cookieSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
      // The save comes before signing in, so if it throws, no cookie is issued.
      user = await _userDatabase.SaveAsync(user with { CookieSecret = CryptoSecureHash.Hash(cookieSecret) }, cancellationToken);
      await HttpContext.SignInAsync(ServerAuthenticationSchemes.Cookies, CreatePrincipal(user, ServerAuthenticationSchemes.Cookies, new Claim(HashClaimType, cookieSecret)));
      return NoContent();
    }

    /// <summary>
    /// The resource owner password grant: the bearer handler writes the token response.
    /// </summary>
    [HttpPost("api/token")]
    public async Task<IActionResult> Token([FromForm(Name = "grant_type")] string grantType, [FromForm] string username, [FromForm] string password, CancellationToken cancellationToken)
    {
      // Any other grant type, including a missing one, is refused before the credentials are
      // looked at.
      if (grantType != "password")
        return BadRequest(new { error = "unsupported_grant_type" });

      var user = await FindUnlockedUserAsync(username, password, cancellationToken);
      // A wrong password, an unknown or locked account and an empty username all give the same
      // invalid_grant answer.
      if (user == null)
        return BadRequest(new { error = "invalid_grant" });

      // Unlike the cookie path, nothing is stored and no extra claim is added, so the token's
      // identity holds only the user key.
      return SignIn(CreatePrincipal(user, ServerAuthenticationSchemes.Bearer), ServerAuthenticationSchemes.Bearer);
    }

    private async Task<ServerUser?> FindUnlockedUserAsync(string username, string password, CancellationToken cancellationToken)
    {
      // A null or empty username is refused without a database query.
      if (string.IsNullOrEmpty(username))
        return null;
      // The lookup uses the lower-cased username, the form local account keys take, and skips
      // records marked as deleted.
      var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(ManicTimeIdentityProviders.ManicTime, username.ToLower()), cancellationToken);
      // Accounts with a lock secret are ignored; SingleOrDefault throws if more than one unlocked
      // record matches.
      var user = users.SingleOrDefault(u => u.LockSecret == null);
      // The password is checked only for the one unlocked match; a null hash or null password
      // fails inside VerifyPassword.
      return user != null && _passwordHasher.VerifyPassword(user.PasswordHash, password) ? user : null;
    }

    private static ClaimsPrincipal CreatePrincipal(ServerUser user, string scheme, params Claim[] claims)
    {
      // The name identifier claim comes first, then any extra claims; giving the scheme as
      // authentication type makes the identity count as authenticated.
      return new ClaimsPrincipal(new ClaimsIdentity(claims.Prepend(new Claim(ClaimTypes.NameIdentifier, user.UserKey)), scheme));
    }
  }
}
