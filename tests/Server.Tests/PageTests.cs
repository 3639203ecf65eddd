/*
 * Drives the admin web API through signed-in HTTP clients against the shared server fixture. The
 * tests check the licence page, both setup pages that produce client settings files, and how
 * per-user settings scopes change what the setup page returns. All tests share one database, which
 * is why each creates users under its own address.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Setup;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Newtonsoft.Json.Linq;
using Xunit;
using static Server.Tests.ServerFixture;

namespace Server.Tests
{
  [Collection("server")]
  public class PageTests
  {
    private readonly ServerFixture _server;

    public PageTests(ServerFixture server)
    {
      _server = server;
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private static async Task<JObject> GetJsonAsync(HttpClient client, string uri)
    {
      var response = await client.GetAsync(uri);
      Assert.True(response.IsSuccessStatusCode);
      // Fails the test on any non-success status and returns null for 204 No Content, which the
      // licence checks use to see that nothing is shown.
      return response.StatusCode == HttpStatusCode.NoContent ? null : JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LicensePageReadsChecksAndSaves()
    {
      var admin = await _server.SignInAsync();
      await admin.PostAsync("ui-api/license", Json("{\"licenseType\":\"trial\"}"));
      Assert.Equal("trial", (string)(await GetJsonAsync(admin, "ui-api/license"))["licenseType"]);

      // The licence name is sent padded with spaces and, as the next assertion shows, is stored
      // trimmed.
      await admin.PostAsync("ui-api/license", Json("{\"licenseType\":\"license\",\"licenseName\":\" Acme \",\"licenseKey\":\"KEY-1\"}"));
      var license = await GetJsonAsync(admin, "ui-api/license");
      Assert.Equal(("license", "Acme", "KEY-1"), ((string)license["licenseType"], (string)license["licenseName"], (string)license["licenseKey"]));
      // The upgrade expiry is present in the reply but is JSON null for this key.
      Assert.Equal(JTokenType.Null, license["freeUpgradeExpirationDate"].Type);
      var check = await GetJsonAsync(admin, "ui-api/license/check?licenseName=Acme&licenseKey=KEY-1");
      // The check reports the key invalid, although the save above kept it, so saving does not
      // require a valid key.
      Assert.Equal(LicenseCheckResult.InvalidLicenseKey.ErrorMessage, (string)check["errorMessage"]);

      await _server.CreateUserAsync("nolicense@example.com");
      var user = await _server.SignInAsync("nolicense@example.com");
      // A user without roles gets 204 here, and its attempt to switch to trial leaves the stored
      // licence type unchanged.
      Assert.Null(await GetJsonAsync(user, "ui-api/license"));
      await user.PostAsync("ui-api/license", Json("{\"licenseType\":\"trial\"}"));
      Assert.Equal("license", (string)(await GetJsonAsync(admin, "ui-api/license"))["licenseType"]);

      // A blank key clears the licence: the page returns nothing and the client settings hold an
      // empty licence string.
      await admin.PostAsync("ui-api/license", Json("{\"licenseType\":\"license\",\"licenseName\":\"Acme\",\"licenseKey\":\" \"}"));
      Assert.Null(await GetJsonAsync(admin, "ui-api/license"));
      Assert.Equal("", _server.Get<GlobalAppSettings>().GetSnapshot().GetClientSettings().DeserializeSettings().Licensing.License);
    }

    [Fact]
    public async Task TrackerSetupCreatesTheSettingsFileAndChecksClientUsers()
    {
      var admin = await _server.SignInAsync();
      // The URL is sent with surrounding spaces; the reply is a download attachment whose JSON
      // holds the trimmed URL.
      var post = await admin.PostAsync("ui-api/setup", Form(("serverUrl", " http://server.example "), ("clientUsername", AdminName)));
      Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", post.Content.Headers.ContentDisposition.ToString());
      var file = JObject.Parse(await post.Content.ReadAsStringAsync());
      Assert.Equal("forbid", (string)file["_override"]);
      // The file carries the client user's stored token as accessToken and has no password field.
      Assert.Equal((await _server.FindAsync(AdminName)).Token, (string)file["server"]["accessToken"]);
      Assert.Equal("http://server.example", (string)file["server"]["url"]);
      Assert.Null(file["server"]["password"]);
      // A later GET of the setup page returns the same access token as the downloaded file.
      Assert.Equal((string)file["server"]["accessToken"], (string)(await GetJsonAsync(admin, "ui-api/setup"))["server"]["accessToken"]);

      await _server.CreateUserAsync("client@example.com");
      // Created with a lock secret but never unlocked, so this account stays locked.
      await _server.Users.CreateUserAsync(_server.Users.CreateUserSource("locked@example.com", lockSecret: "bG9jaw"), default);
      // The lookup ignores case, a locked account reports Locked, and unknown or empty names
      // report Invalid; each reply is a JSON string, hence the quotes.
      foreach (var (username, status) in new[] { ("Client@example.com", "Success"), ("locked@example.com", "Locked"), ("unknown@example.com", "Invalid"), ("", "Invalid") })
        Assert.Equal($"\"{status}\"", await admin.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + username));
      var client = await _server.SignInAsync("client@example.com");
      // A user without the setup role is forbidden to use checkUser.
      Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup/checkUser?clientUsername=" + AdminName)).StatusCode);
    }

    [Fact]
    public async Task ObsoleteSetupCreatesTheXmlSettingsFile()
    {
      var admin = await _server.SignInAsync();
      // trackingScheduleWeekdays is repeated so both values are posted, and the applications list
      // mixes CRLF, LF, a blank line and padded names.
      var fields = new[]
      {
        ("licenseType", "license"), ("licenseName", "Acme"), ("licenseKey", "KEY-1"), ("serverUrl", "http://server.example"),
        ("publishTagTimeline", "true"), ("publishDocumentsTimeline", "true"), ("loadTagsFromServerOption", "skip"),
        ("trackingScheduleEnabled", "true"), ("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"),
        ("trackingScheduleFrom", "8:00"), ("trackingScheduleTo", "16:30"), ("applicationTracking", "except"),
        ("applicationsList", "a.exe\r\n\r\n b.exe \nc.exe"), ("webSiteTracking", "only"), ("webSitesList", "example.com"),
        ("logOnAs", "custom"), ("clientUsername", @"DOMAIN\bob"), ("clientPassword", "client-pw"), ("updateClientPassword", "true"),
        ("password", "db-pw"), ("updatePassword", "true")
      };
      var xml = XElement.Parse(await (await admin.PostAsync("ui-api/setup-obsolete", Form(fields))).Content.ReadAsStringAsync());
      // The licence name and key are joined with a newline in one License element.
      Assert.Equal("Acme\nKEY-1", (string)xml.Element("Licensing").Element("License"));
      // Publishing the tag and document timelines adds one SchemaName each, in that order.
      Assert.Equal(new[] { "ManicTime/Tags", "ManicTime/Documents" }, xml.Descendants("SchemaName").Select(e => e.Value));
      Assert.Equal(new[] { "1", "5" }, xml.Descendants("DayOfWeek").Select(e => e.Value));
      // 8:00 comes back zero-padded as 08:00.
      Assert.Equal(("08:00", "16:30"), ((string)xml.Descendants("From").First(), (string)xml.Descendants("To").First()));
      var lists = xml.Element("Tracking").Element("TrackingLists");
      // The except mode turns the list into a process blacklist: lines split on either break, are
      // trimmed, and the blank one is dropped, giving three entries.
      Assert.Equal(new[] { "a.exe", "b.exe", "c.exe" }, lists.Element("ProcessBlacklist").Elements().Select(e => e.Value));
      // The only mode gives a website whitelist, and no process whitelist appears.
      Assert.Equal("example.com", (string)lists.Element("WebsiteWhitelist"));
      Assert.Null(lists.Element("ProcessWhitelist"));
      Assert.Equal("client-pw", (string)xml.Element("Server").Element("Password"));

      // The second post drops both update flags and sets both tracking modes to all, to see
      // whether stored passwords are reused and the lists removed.
      var again = fields.Where(f => f.Item1 is not ("updatePassword" or "updateClientPassword" or "applicationTracking" or "webSiteTracking"))
        .Append(("applicationTracking", "all")).Append(("webSiteTracking", "all")).ToArray();
      xml = XElement.Parse(await (await admin.PostAsync("ui-api/setup-obsolete", Form(again))).Content.ReadAsStringAsync());
      // Both passwords appear although neither was flagged for update, so the first post kept them
      // on the server.
      Assert.Equal(("db-pw", "client-pw"), ((string)xml.Element("Database").Element("Password"), (string)xml.Element("Server").Element("Password")));
      Assert.Null(xml.Element("Tracking").Element("TrackingLists"));

      // The page answers null for both stored passwords while still showing the licence text.
      var page = await GetJsonAsync(admin, "ui-api/setup-obsolete");
      Assert.Equal(JTokenType.Null, page["server"]["password"].Type);
      Assert.Equal(JTokenType.Null, page["database"]["password"].Type);
      Assert.Equal("Acme\nKEY-1", (string)page["licensing"]["license"]);

      // bob is unknown to the directory here, so the check returns a bare JSON false.
      Assert.Equal("false", await admin.GetStringAsync("ui-api/setup-obsolete/checkUser?clientUsername=bob"));
      await _server.CreateUserAsync("nosetup@example.com");
      var user = await _server.SignInAsync("nosetup@example.com");
      // A user without the setup role is forbidden here too.
      Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/setup-obsolete/checkUser?clientUsername=bob")).StatusCode);
    }

    [Fact]
    public async Task SettingsScopesFollowTheSignedInUser()
    {
      var settings = _server.Get<GlobalAppSettings>();
      // CreateSetup lets this user open the setup page; without it the GET below would be
      // forbidden.
      var other = await _server.CreateUserAsync("scoped@example.com", Operation.CreateSetup);
      using (var global = await settings.GetUpdaterForGlobalScopeAsync())
      {
        global.SetDeploymentContent(new DeploymentFileDto { _override = "global" });
        await global.CommitAsync();
      }
      // Global then User scope, so the user's value is layered over the global one.
      using (var user = await settings.GetUpdaterAsync(new[] { SettingsScope.Global, new SettingsScope("User", other.UserId.ToString()) }, null, default))
      {
        user.SetDeploymentContent(new DeploymentFileDto { _override = "user" });
        await user.CommitAsync();
      }
      // The scoped user sees its own override while the admin, with no user-scope entry, still
      // sees the global value.
      Assert.Equal("user", (string)(await GetJsonAsync(await _server.SignInAsync("scoped@example.com"), "ui-api/setup"))["_override"]);
      Assert.Equal("global", (string)(await GetJsonAsync(await _server.SignInAsync(), "ui-api/setup"))["_override"]);
    }
  }
}
