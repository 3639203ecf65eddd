/*
 * Hands out LegacyTimelineDatabase objects, each owning one fresh context from the factory. The
 * caller runs any number of queries through it and must dispose it to release that context.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Shared.Timelines;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.Timelines.Legacy
{
  public class LegacyTimelineDatabases
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public LegacyTimelineDatabases(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task<LegacyTimelineDatabase> CreateAsync(CancellationToken cancellationToken)
    {
      // The new context passes to the returned object, which disposes it in Dispose.
      return new LegacyTimelineDatabase(await _contextFactory.CreateDbContextAsync(cancellationToken));
    }
  }

  /// <summary>
  /// Answers timeline queries on one context until it is disposed.
  /// </summary>
  public sealed class LegacyTimelineDatabase : IDisposable
  {
    private readonly ServerDbContext _context;

    public LegacyTimelineDatabase(ServerDbContext context)
    {
      _context = context;
    }

    public async Task<T[]> GetAsync<T>(LegacyTimelineDatabaseQuery<T> query, CancellationToken cancellationToken)
    {
      // Applies the query's filters to untracked timelines, orders by Id for a stable order, then
      // projects each row with the query's selector.
      return await query.Query.Filters.Apply(_context.Timelines.AsNoTracking()).OrderBy(t => t.Id).Select(query.Selector).ToArrayAsync(cancellationToken);
    }

    public void Dispose()
    {
      _context.Dispose();
    }
  }
}
