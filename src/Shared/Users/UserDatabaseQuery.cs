/*
 * Each With method returns a new query whose filters are the old ones joined with one more
 * condition by And. A shared starting point such as AllNotMarkedAsDeleted is therefore never
 * changed.
 */
using System.Linq;

namespace Oblatix.ManicTime.Shared.Users
{
  public class UserDatabaseQuery
  {
    private UserDatabaseQuery(QueryFilters<ServerUser> filters)
    {
      Filters = filters;
    }

    public QueryFilters<ServerUser> Filters { get; }

    /// <summary>
    /// A property that builds a new query on every read.
    /// </summary>
    public static UserDatabaseQuery AllNotMarkedAsDeleted => new(new QueryFilters<ServerUser>(u => !u.Deleted));

    public static UserDatabaseQuery AllMarkedAsDeleted => new(new QueryFilters<ServerUser>(u => u.Deleted));

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
    {
      return new UserDatabaseQuery(Filters.And(u => u.UserType == userType && u.UserKey == userKey));
    }

    public UserDatabaseQuery WithUserIds(params int[] userIds)
    {
      // An empty id list matches no user.
      return new UserDatabaseQuery(Filters.And(u => userIds.Contains(u.UserId)));
    }
  }
}
