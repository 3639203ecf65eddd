using System;
using System.Linq.Expressions;

namespace Oblatix.ManicTime.Shared.Timelines
{
  /// <summary>
  /// A timeline query and what to take from each timeline it selects.
  /// </summary>
  public class LegacyTimelineDatabaseQuery<T>
  {
    public LegacyTimelineDatabaseQuery(Timeline.DatabaseQuery query, Expression<Func<Timeline, T>> selector)
    {
      Query = query;
      Selector = selector;
    }

    public Timeline.DatabaseQuery Query { get; }

    public Expression<Func<Timeline, T>> Selector { get; }
  }
}
