/*
 * Keeps audit log rows tied to a user id, and removes all rows of one user in a single database
 * statement, each call on its own context.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.Security
{
  public class AuditlogEntry
  {
    public int Id { get; set; }
    public int UserId { get; set; }
  }

  [Service(typeof(AuditlogService))]
  public class AuditlogService
  {
    private readonly IDbContextFactory<ServerDbContext> _contextFactory;

    public AuditlogService(IDbContextFactory<ServerDbContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public async Task RemoveEntriesAsync(int userId, CancellationToken cancellationToken)
    {
      await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
      // ExecuteDeleteAsync deletes in the database without loading rows; a user with no entries
      // deletes nothing and doesn't fail.
      await context.AuditlogEntries.Where(e => e.UserId == userId).ExecuteDeleteAsync(cancellationToken);
    }
  }
}
