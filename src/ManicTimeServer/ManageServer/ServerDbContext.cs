/*
 * Entity Framework Core context with one set per stored entity type. The database classes each
 * create and dispose their own instance per call through the registered factory. OnModelCreating
 * supplies the keys and exclusions that naming conventions can't infer.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;

namespace Oblatix.ManicTime.Server.ManicTimeServer.ManageServer
{
  /// <summary>
  /// The server's one database: server.db in the data folder.
  /// </summary>
  public class ServerDbContext : DbContext
  {
    public ServerDbContext(DbContextOptions<ServerDbContext> options) : base(options)
    {
    }

    public DbSet<ServerUser> Users => Set<ServerUser>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<ServerRole> ServerRoles => Set<ServerRole>();
    public DbSet<Timeline> Timelines => Set<Timeline>();
    public DbSet<TimelineSharingInfo> TimelineSharingInfos => Set<TimelineSharingInfo>();
    public DbSet<SharedTimelineInvite> SharedTimelineInvites => Set<SharedTimelineInvite>();
    public DbSet<AuditlogEntry> AuditlogEntries => Set<AuditlogEntry>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
      // The key property isn't called Id, so convention wouldn't find it without this line.
      modelBuilder.Entity<ServerUser>().HasKey(u => u.UserId);
      // Composite key: one setting row per scope type and scope id, so a second row with the same
      // pair can't be stored.
      modelBuilder.Entity<AppSetting>().HasKey(s => new { s.ScopeType, s.ScopeId });
      // Members isn't mapped to a column; team membership is stored through UserIds, which
      // TeamDatabase filters on.
      modelBuilder.Entity<Team>().Ignore(t => t.Members);
    }
  }
}
