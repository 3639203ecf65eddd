/*
 * Reads and writes server role rows, each tying a user id to one allowed operation. Every method
 * opens and disposes its own context from the factory, so no tracked entities stay on the single
 * shared instance between calls.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
  [Service(typeof(ServerRoleDatabase))]
  public class ServerRoleDatabase
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public ServerRoleDatabase(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task<ServerRole[]> GetServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // The rows are only returned, so they aren't tracked; a user without roles gets an empty
      // array.
      return await context.ServerRoles.AsNoTracking().Where(r => r.UserId == userId).ToArrayAsync(cancellationToken);
    }

    public async Task AddServerRoleAsync(ServerRole serverRole, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Add inserts the given role as a new row and SaveChanges writes it.
      context.Add(serverRole);
      await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteServerRoleAsync(ServerRole serverRole, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Only the given role's Id is used; a role that is already gone deletes nothing.
      await context.ServerRoles.Where(r => r.Id == serverRole.Id).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Removes every role of the user in one statement; a user with no roles deletes nothing.
      await context.ServerRoles.Where(r => r.UserId == userId).ExecuteDeleteAsync(cancellationToken);
    }
  }
}
