using System;
using System.Linq;
using System.Linq.Expressions;

namespace Oblatix.ManicTime.Shared
{
  /// <summary>
  /// Filters that all hold for the selected rows; EF Core translates them to SQL.
  /// </summary>
  public class QueryFilters<T>
  {
    private readonly Expression<Func<T, bool>>[] _filters;

    public QueryFilters(params Expression<Func<T, bool>>[] filters)
    {
      _filters = filters;
    }

    public QueryFilters<T> And(Expression<Func<T, bool>> filter)
    {
      return new QueryFilters<T>(_filters.Append(filter).ToArray());
    }

    public IQueryable<T> Apply(IQueryable<T> rows)
    {
      return _filters.Aggregate(rows, (query, filter) => query.Where(filter));
    }
  }
}
