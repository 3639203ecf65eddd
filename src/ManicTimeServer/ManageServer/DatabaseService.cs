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

    public DatabaseService(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
      Timelines = new LegacyTimelineDatabases(contextFactory);
    }

    /// <summary>
    /// A new context on each read, for one query, so that requests at the same time never share
    /// one; it opens and closes its connection for that query.
    /// </summary>
    public ServerDbContext Database => _contextFactory.CreateDbContext();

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
