using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users
{
  public interface IUserDatabase
  {
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser?> GetFirstDeletedUserAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adds a user with no id yet and updates one that has; gives the saved user with its id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
  }
}
