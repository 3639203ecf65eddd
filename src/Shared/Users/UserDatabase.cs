/*
 * Stores server users through ServerDbContext with a new context per call, so returned users
 * aren't tracked and come ordered by UserId. Queries built by UserDatabaseQuery supply the
 * filters. A user with Deleted set keeps its row until DeleteAsync removes it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Shared.Users
{
  [Service(typeof(IUserDatabase))]
  public class UserDatabase : IUserDatabase
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public UserDatabase(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Apply adds the query's conditions to the untracked user set before ordering by UserId.
      return await query.Filters.Apply(context.Users.AsNoTracking()).OrderBy(u => u.UserId).ToArrayAsync(cancellationToken);
    }

    public async Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      return await context.Users.AsNoTracking().OrderBy(u => u.UserId).ToArrayAsync(cancellationToken);
    }

    public async Task<ServerUser?> GetFirstDeletedUserAsync(CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // The user with the lowest UserId among those marked deleted, or null when none is marked.
      return await context.Users.AsNoTracking().OrderBy(u => u.UserId).FirstOrDefaultAsync(u => u.Deleted, cancellationToken);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Update attaches the detached user and marks it modified, so all its columns are written;
      // callers such as LoginController pass a changed copy and go on with the returned object.
      context.Update(user);
      await context.SaveChangesAsync(cancellationToken);
      return user;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Removes the row itself in one statement, unlike the Deleted flag; an unknown id deletes
      // nothing.
      await context.Users.Where(u => u.UserId == userId).ExecuteDeleteAsync(cancellationToken);
    }
  }
}
