using Oblatix.ManicTime.Server.Services;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Links
{
  public interface IUris
  {
    /// <summary>
    /// The absolute address of the token endpoint, as the current request reaches the server.
    /// </summary>
    string Token();
  }

  [Service(typeof(IUris))]
  public class Uris : IUris
  {
    private readonly IHttpContextAccessor _httpContextAccessor;

    public Uris(IHttpContextAccessor httpContextAccessor)
    {
      _httpContextAccessor = httpContextAccessor;
    }

    public string Token()
    {
      var request = _httpContextAccessor.HttpContext.Request;
      return $"{request.Scheme}://{request.Host}{request.PathBase}/api/token";
    }
  }
}
