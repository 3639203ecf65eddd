using System.Linq;

namespace Oblatix.ManicTime.Shared.Timelines
{
  /// <summary>
  /// A timeline is owned by one user and is primary or secondary; a deleted one stays marked as
  /// deleted until it is purged.
  /// </summary>
  public class Timeline
  {
    public int Id { get; set; }
    public string TimelineKey { get; set; }
    public int UserId { get; set; }
    public bool IsPrimary { get; set; }
    public bool Deleted { get; set; }

    public int OwnerId => UserId;

    /// <summary>
    /// Selects timelines that are not marked as deleted.
    /// </summary>
    public class DatabaseQuery
    {
      public DatabaseQuery() : this(new QueryFilters<Timeline>(t => !t.Deleted))
      {
      }

      private DatabaseQuery(QueryFilters<Timeline> filters)
      {
        Filters = filters;
      }

      public QueryFilters<Timeline> Filters { get; }

      public DatabaseQuery AllPrimaryByUserIds(params int[] userIds)
      {
        return new DatabaseQuery(Filters.And(t => t.IsPrimary && userIds.Contains(t.UserId)));
      }

      public DatabaseQuery OnlySecondaryTimelinesByUserIds(params int[] userIds)
      {
        return new DatabaseQuery(Filters.And(t => !t.IsPrimary && userIds.Contains(t.UserId)));
      }
    }
  }
}
