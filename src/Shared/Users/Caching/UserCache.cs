using System.Linq;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Shared.Users.Caching
{
  /// <summary>
  /// Looks users up as they are stored now, so a changed secret or a lock counts at once.
  /// </summary>
  [Service(typeof(UserCache))]
  public class UserCache
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public UserCache(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    /// <summary>
    /// The user that is not marked as deleted and has the key, or null.
    /// </summary>
    public ServerUser? GetByUserKey(string userKey)
    {
      using var context = _contextFactory.CreateDbContext();
      return context.Users.AsNoTracking().FirstOrDefault(u => !u.Deleted && u.UserKey == userKey);
    }
  }
}
