using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Timelines.Legacy;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.ManicTimeServer.ManageServer
{
  [Service(typeof(DatabaseService))]
  public class DatabaseService
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public DatabaseService(ServerDbContext database, IDbContextFactory<ServerDbContext> contextFactory)
    {
      Database = database;
      _contextFactory = contextFactory;
      Timelines = new LegacyTimelineDatabases(contextFactory);
    }

    /// <summary>
    /// The context of the current lifetime scope.
    /// </summary>
    public ServerDbContext Database { get; }

    public LegacyTimelineDatabases Timelines { get; }

    /// <summary>
    /// Removes the timeline for good when it is marked as deleted.
    /// </summary>
    public async Task PurgeAllIfNeeded(int timelineId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      await context.Timelines.Where(t => t.Id == timelineId && t.Deleted).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Removes for good every timeline of the user that is marked as deleted.
    /// </summary>
    public async Task PurgeAll(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      await context.Timelines.Where(t => t.UserId == userId && t.Deleted).ExecuteDeleteAsync(cancellationToken);
    }
  }
}
