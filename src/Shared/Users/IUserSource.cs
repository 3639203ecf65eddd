using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users
{
  /// <summary>
  /// Where a user signs in from: the user type and key name one server user.
  /// </summary>
  public interface IUserSource
  {
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
  }

  public record UserDetails(string? Name);
}
