/*
 * Reads and soft-deletes timelines, opening and disposing a database context in every call, so no
 * state is kept between calls. Listings come back ordered by Id, and deletion only sets the
 * Deleted flag, so the rows stay in the table.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.Timelines
{
  [Service(typeof(ITimelineService))]
  public class TimelineService : ITimelineService
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public TimelineService(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // AsNoTracking because these entities are only read and leave with the context already
      // disposed.
      return await context.Timelines.AsNoTracking().Where(t => !t.Deleted).OrderBy(t => t.Id).ToArrayAsync(cancellationToken);
    }

    public async Task<int[]> GetTimelineIdsByUserAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Only ids are selected; a user with no live timelines gets an empty array.
      return await context.Timelines.Where(t => !t.Deleted && t.UserId == userId).OrderBy(t => t.Id).Select(t => t.Id).ToArrayAsync(cancellationToken);
    }

    public Task DeleteTimelineAsync(int timelineId, CancellationToken cancellationToken)
    {
      return MarkDeletedAsync(t => t.Id == timelineId, cancellationToken);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken)
    {
      await MarkDeletedAsync(t => t.TimelineKey == timelineKey, cancellationToken);
      // Logged only after the update returns, so a failed update throws before anything is logged;
      // a null deletedBy is logged as the server.
      ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}) by {deletedBy?.Username ?? "the server"}.");
    }

    public async Task<Timeline[]> ScanAllTimelines(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // Unlike GetTimelinesAsync this has no Deleted filter, so the user's soft-deleted timelines
      // come back too.
      return await context.Timelines.AsNoTracking().Where(t => t.UserId == userId).OrderBy(t => t.Id).ToArrayAsync(cancellationToken);
    }

    private async Task MarkDeletedAsync(Expression<Func<Timeline, bool>> timelines, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // ExecuteUpdateAsync sends one UPDATE without loading rows, so every match is flagged,
      // including rows already deleted; zero matches is not an error.
      await context.Timelines.Where(timelines).ExecuteUpdateAsync(s => s.SetProperty(t => t.Deleted, true), cancellationToken);
    }
  }
}
