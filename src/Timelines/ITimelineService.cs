using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines
{
  /// <summary>
  /// Timelines that are not marked as deleted; deleting one marks it.
  /// </summary>
  public interface ITimelineService
  {
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<int[]> GetTimelineIdsByUserAsync(int userId, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(int timelineId, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken);

    /// <summary>
    /// Reads every timeline of the user as stored now, deleted ones too.
    /// </summary>
    Task<Timeline[]> ScanAllTimelines(int userId, CancellationToken cancellationToken);
  }
}
