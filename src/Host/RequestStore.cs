using System.Security.Claims;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Host
{
  /// <summary>
  /// What belongs to the current request.
  /// </summary>
  [Service(typeof(RequestStore))]
  public class RequestStore
  {
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserCache _userCache;

    public RequestStore(IHttpContextAccessor httpContextAccessor, UserCache userCache)
    {
      _httpContextAccessor = httpContextAccessor;
      _userCache = userCache;
    }

    /// <summary>
    /// The signed-in user, found by the name-identifier claim (the user key); null when nobody is
    /// signed in.
    /// </summary>
    public ServerUser? User
    {
      get
      {
        var userKey = _httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return userKey == null ? null : _userCache.GetByUserKey(userKey);
      }
    }
  }
}
