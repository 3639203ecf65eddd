/*
 * Classifies requests by their headers, so callers can answer script and API calls differently
 * from page loads.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
  public static class ApiHelper
  {
    public static bool IsJavascriptRequest(HttpRequest request)
    {
      // A missing header never matches; the value must equal the expected text exactly.
      return request.Headers["X-Requested-With"] == "XMLHttpRequest";
    }

    /// <summary>
    /// The request asks for JSON and not for a page.
    /// </summary>
    public static bool IsApiRequest(HttpRequest request)
    {
      var accept = request.GetTypedHeaders().Accept;
      // An Accept that lists both JSON and text/html counts as a page request; no Accept header at
      // all gives false.
      return accept.Any(a => a.MediaType == MediaTypes.ApplicationJson) && !accept.Any(a => a.MediaType == "text/html");
    }
  }
}
