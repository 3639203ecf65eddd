using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Shared.Utilities
{
  public static class QueryableExtensions
  {
    public static Task<T[]> ToArrayAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
      return EntityFrameworkQueryableExtensions.ToArrayAsync(query, cancellationToken);
    }

    /// <summary>
    /// Deletes the rows that the query selects, in the database, without loading them.
    /// </summary>
    public static Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
      return query.ExecuteDeleteAsync(cancellationToken);
    }
  }
}
