/*
 * Reads and saves teams, each call on its own short-lived context, with results ordered by Id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Shared.Teams
{
  [Service(typeof(TeamDatabase))]
  public class TeamDatabase
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public TeamDatabase(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      return await context.Teams.AsNoTracking().OrderBy(t => t.Id).ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// The teams that the user is a member of.
    /// </summary>
    public async Task<Team[]> GetTeamsAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // A team counts when its UserIds contain the id; a user in no team gets an empty array.
      return await context.Teams.AsNoTracking().Where(t => t.UserIds.Contains(userId)).OrderBy(t => t.Id).ToArrayAsync(cancellationToken);
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Update marks the whole team as modified, or as added when its key is unset, and
      // SaveChanges writes it; the same object is returned.
      context.Update(team);
      await context.SaveChangesAsync(cancellationToken);
      return team;
    }
  }
}
