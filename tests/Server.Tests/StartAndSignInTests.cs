/*
 * Checks the first start of the server and its authentication. The tests cover the database file
 * and the administrator with both roles, how cookie sign-ins are answered and later rejected, the
 * cookie validator's claim rules, bearer tokens from the password grant and the challenge body
 * they get when invalid, and that sampling processors come from configuration.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static Server.Tests.ServerFixture;

namespace Server.Tests
{
  [Collection("server")]
  public class StartAndSignInTests
  {
    private readonly ServerFixture _server;

    public StartAndSignInTests(ServerFixture server)
    {
      _server = server;
    }

    [Fact]
    public async Task StartMakesTheDatabaseAndTheAdministrator()
    {
      // Browser() is called only to make sure the host has started before the file check.
      _server.Browser();
      Assert.True(File.Exists(Path.Combine(_server.DataFolder, "server.db")));
      var admin = await _server.FindAsync(AdminName);
      // The administrator is left unlocked, with no lock secret stored.
      Assert.Null(admin.LockSecret);
      var roles = await _server.Get<ServerRoleDatabase>().GetServerRolesAsync(admin.UserId, default);
      // The roles are sorted, so the order in which they are stored does not matter.
      Assert.Equal(new[] { Operation.EditSettings, Operation.CreateSetup }, roles.Select(r => r.Operation).OrderBy(o => o));
    }

    [Fact]
    public async Task CookieSignInIsCheckedOnEveryRequest()
    {
      var anonymous = _server.Browser();
      Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("ui-api/login", Form(("username", AdminName), ("password", "wrong")))).StatusCode);
      var redirect = await anonymous.GetAsync("ui-api/license");
      // A plain browser request is redirected to the login page, while an X-Requested-With or JSON
      // Accept header gets 401, so scripts see the failure instead of a page.
      Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
      Assert.Equal("/login", redirect.Headers.Location.AbsolutePath);
      anonymous.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
      Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("ui-api/license")).StatusCode);
      var script = _server.Browser();
      script.DefaultRequestHeaders.Accept.ParseAdd("application/json");
      Assert.Equal(HttpStatusCode.Unauthorized, (await script.GetAsync("ui-api/license")).StatusCode);

      await _server.CreateUserAsync("cookie@example.com");
      var first = await _server.SignInAsync("cookie@example.com");
      Assert.True((await first.GetAsync("ui-api/license")).IsSuccessStatusCode);
      // A user without roles can read the licence page but not the setup page.
      Assert.Equal(HttpStatusCode.Forbidden, (await first.GetAsync("ui-api/setup")).StatusCode);
      var second = await _server.SignInAsync("cookie@example.com");
      // Signing in again as the same user makes the first cookie stale, so its next request is
      // redirected; only the latest sign-in counts.
      Assert.Equal(HttpStatusCode.Found, (await first.GetAsync("ui-api/license")).StatusCode);

      await _server.Users.LockUserAsync(_server.Users.CreateUserSource("cookie@example.com", lockSecret: "bG9jaw"));
      // Locking the user also rejects its newer cookie, since each request is checked against the
      // stored user.
      Assert.Equal(HttpStatusCode.Found, (await second.GetAsync("ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task CookieWithoutBothClaimsIsRejected()
    {
      using var scope = _server.Services.CreateScope();
      var validator = scope.ServiceProvider.GetRequiredService<CookieValidator>();
      // Neither an empty principal nor one with only a NameIdentifier is accepted; the validator
      // rejects it, leaving Principal null.
      foreach (var claims in new[] { new Claim[0], new[] { new Claim(ClaimTypes.NameIdentifier, AdminName) } })
      {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));
        var context = new CookieValidatePrincipalContext(new DefaultHttpContext { RequestServices = scope.ServiceProvider },
          new AuthenticationScheme("Cookies", null, typeof(CookieAuthenticationHandler)), new CookieAuthenticationOptions(),
          new AuthenticationTicket(principal, "Cookies"));
        await validator.ValidateAsync(context);
        Assert.Null(context.Principal);
      }
    }

    [Fact]
    public async Task PasswordGrantGivesABearerTokenAndTheChallengeLinksToIt()
    {
      var client = _server.Browser();
      var token = await client.PostAsync("api/token", Form(("grant_type", "password"), ("username", AdminName), ("password", Password)));
      // The token endpoint returns the token in the accessToken field of a JSON body.
      var accessToken = (string)JObject.Parse(await token.Content.ReadAsStringAsync())["accessToken"];
      client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
      Assert.True((await client.GetAsync("ui-api/license")).IsSuccessStatusCode);

      client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-token");
      var challenge = await client.GetAsync("ui-api/license");
      Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
      // A bad bearer token gets 401 with a JSON body whose single link sends the client to the
      // token endpoint.
      var link = JObject.Parse(await challenge.Content.ReadAsStringAsync())["links"].Single();
      Assert.Equal("manictime/token", (string)link["rel"]);
      Assert.Equal("http://localhost/api/token", (string)link["href"]);
      // SendAsync lets the test set an Accept header listing two JSON types; the challenge still
      // answers with application/json in UTF-8.
      var twoTypes = await _server.Server.SendAsync(c =>
      {
        c.Request.Path = "/ui-api/license";
        c.Request.Headers.Authorization = "Bearer not-a-token";
        c.Request.Headers.Accept = "application/json, text/json";
      });
      Assert.Equal((401, "application/json; charset=utf-8"), (twoTypes.Response.StatusCode, twoTypes.Response.ContentType));
      var wrong = await _server.Browser().PostAsync("api/token", Form(("grant_type", "password"), ("username", AdminName), ("password", "wrong")));
      // A wrong password at the token endpoint gives 400, not 401.
      Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
    }

    [Fact]
    public void SamplingIsSetUpFromConfiguration()
    {
      _server.Browser();
      var processors = _server.Get<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors;
      // Both the custom processor and the built-in SamplingTelemetryProcessor are installed from
      // the sampling settings the fixture supplies.
      Assert.Contains(processors, p => p is ExtendedSamplingTelemetryProcessor);
      Assert.Contains(processors, p => p.GetType().Name == "SamplingTelemetryProcessor");
    }
  }
}
