using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Teams
{
  /// <summary>
  /// A team and the ids of its members, in their order.
  /// </summary>
  public record Team
  {
    public int Id { get; init; }
    public List<int> UserIds { get; init; } = new();

    public IEnumerable<TeamMember> Members => UserIds.Select(userId => new TeamMember(userId));

    public Team RemoveMember(int userId)
    {
      return this with { UserIds = UserIds.Where(id => id != userId).ToList() };
    }
  }

  public record TeamMember(int UserId);
}
