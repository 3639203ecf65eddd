/*
 * Looks up Windows accounts by name or security id; tests substitute a fixed directory.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Server.Users
{
  public interface IWindowsUserFinder
  {
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);

    string? FindUser(string username, ConcurrentBag<string> samAccountNames);
  }
}
