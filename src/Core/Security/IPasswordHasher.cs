/*
 * Contract for making a password hash and checking a password against a stored hash.
 */
namespace Oblatix.ManicTime.Core.Security
{
  public interface IPasswordHasher
  {
    string HashPassword(string password);

    bool VerifyPassword(string passwordHash, string password);
  }
}
