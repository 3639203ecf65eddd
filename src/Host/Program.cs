/*
 * Builds and runs the web host. Autofac becomes the container, and every type in this assembly
 * that carries ServiceAttribute is registered as one shared instance of its declared service.
 * ServerDbContext uses a SQLite file in the data folder. A policy scheme forwards a request to the
 * bearer handler when its Authorization header starts with "Bearer ", and otherwise to the cookie
 * handler, whose events go to a per-scope CookieValidator. Before serving, startup resolves and
 * creates the data folder, points static holders at it, creates the schema and adds the configured
 * administrator.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.CookieAuthentication;
using Oblatix.ManicTime.Server.Authentication.OAuth;
using Oblatix.ManicTime.Server.FileCaching;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.ManicTimeServer.ManageServer;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Cryptography;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Host
{
  public class Program
  {
    public static async Task Main(string[] args)
    {
      var builder = WebApplication.CreateBuilder(args);

      builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
      builder.Host.ConfigureContainer<ContainerBuilder>(container =>
      {
        container.RegisterModule<UserSettingsModule>();
        container.RegisterModule<SettingsScopeModule>();
        // One CookieValidator per lifetime scope, so all cookie events of a request share the
        // instance found through RequestServices.
        container.RegisterType<CookieValidator>().InstancePerLifetimeScope();
        // Scans every type of this assembly once at startup; each marked type becomes a single
        // object shared by all concurrent requests.
        foreach (var type in typeof(Program).Assembly.GetTypes())
        {
          var service = type.GetCustomAttribute<ServiceAttribute>();
          if (service != null)
            container.RegisterType(type).As(service.ServiceType).SingleInstance();
        }
      });

      builder.Services.AddControllers().AddNewtonsoftJson();
      builder.Services.AddHttpContextAccessor();
      // The options callback runs when the factory's options are first built, which happens only
      // after DataFolder has been replaced by its full path below.
      builder.Services.AddDbContextFactory<ServerDbContext>((services, options) =>
        options.UseSqlite("Data Source=" + Path.Combine(services.GetRequiredService<IConfiguration>()["DataFolder"], "server.db")));
      builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
      builder.Services.AddApplicationInsightsTelemetry();
      builder.Services.AddAuthorization();
      // The selector needs the "Bearer " prefix, space included, in any case; a missing
      // Authorization header always means cookie authentication.
      builder.Services.AddAuthentication(ServerAuthenticationSchemes.Default)
        .AddPolicyScheme(ServerAuthenticationSchemes.Default, null, options =>
          options.ForwardDefaultSelector = context =>
            context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
              ? ServerAuthenticationSchemes.Bearer
              : ServerAuthenticationSchemes.Cookies)
        .AddCookie(ServerAuthenticationSchemes.Cookies, options =>
        {
          // Setting the redirect events below replaces the handler's default redirects with the
          // validator's own.
          options.LoginPath = "/login";
          // Validator resolves the validator anew from request services on each event instead of
          // capturing one instance.
          options.Events.OnValidatePrincipal = context => Validator(context.HttpContext).ValidateAsync(context);
          options.Events.OnRedirectToLogin = context => Validator(context.HttpContext).RedirectToLoginAsync(context);
          options.Events.OnRedirectToAccessDenied = context => Validator(context.HttpContext).RedirectToAccessDeniedAsync(context);
        })
        .AddBearerToken(ServerAuthenticationSchemes.Bearer);

      var app = builder.Build();

      // Without a configured DataFolder, data goes under the content root, e.g. a content root of
      // /srv/app gives /srv/app/data; a relative setting is made absolute against the current
      // directory.
      var dataFolder = Path.GetFullPath(app.Configuration["DataFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
      Directory.CreateDirectory(dataFolder);
      // Writing the full path back means later readers of DataFolder, such as the database factory
      // and ScreenshotsDiagnosticsService, get the same absolute folder.
      app.Configuration["DataFolder"] = dataFolder;
      // These static holders are set before the app starts serving requests.
      FileCache.Folder = dataFolder;
      LicenseConfiguration.DataFolder = dataFolder;
      ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Server");
      // EnsureCreatedAsync creates the database and schema only when the database doesn't exist;
      // an existing database is left as it is.
      await using (var context = await app.Services.GetRequiredService<IDbContextFactory<ServerDbContext>>().CreateDbContextAsync())
        await context.Database.EnsureCreatedAsync();
      // This runs after the schema exists, since it reads and writes users and server roles.
      await CreateAdministratorAsync(app);

      app.ConfigureAppInsights();
      // Placed before authentication, so it runs around authentication and every later step,
      // including the token endpoint.
      app.UseMiddleware<RopcgResponseMiddleware>();
      app.UseAuthentication();
      // A refused IAuthorizer assertion forbids the request in the scheme it came with.
      app.Use(async (context, next) =>
      {
        try
        {
          await next(context);
        }
        catch (UnauthorizedAccessException)
        {
          // Only UnauthorizedAccessException is turned into a forbid; any other exception passes
          // through unchanged.
          await context.ForbidAsync();
        }
      });
      // Runs after authentication, so the signed-in user is already known when it runs.
      app.UseMiddleware<SettingsScopeMiddleware>();
      app.UseAuthorization();
      app.MapControllers();

      await app.RunAsync();
    }

    /// <summary>
    /// Resolves from the request's services, so each request gets the validator of its own lifetime
    /// scope.
    /// </summary>
    private static CookieValidator Validator(HttpContext context)
    {
      return context.RequestServices.GetRequiredService<CookieValidator>();
    }

    /// <summary>
    /// Makes the configured administrator, when that local account doesn't exist yet, through the
    /// user service's own create and unlock, with the server roles for settings and setup.
    /// </summary>
    private static async Task CreateAdministratorAsync(WebApplication app)
    {
      // Both Administrator:Username and Administrator:Password must be set; if either is missing
      // or empty, no account is made.
      var username = app.Configuration["Administrator:Username"];
      var password = app.Configuration["Administrator:Password"];
      if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        return;

      // A child lifetime scope lets scoped services be resolved outside any request; it is
      // disposed when the method ends.
      await using var scope = app.Services.GetAutofacRoot().BeginLifetimeScope();
      var userService = scope.Resolve<IUserService>();
      // An existing account with this username stops here, so restarting with the same settings
      // neither duplicates the account nor changes its password.
      if (await userService.GetAsync(userService.CreateUserSource(username), default) != null)
        return;

      // The account is created locked with a fresh lock secret, and the same lockSecret value is
      // then passed to the unlock call along with the password.
      var lockSecret = Encryption.EncodeLockSecret(NewSecret());
      await userService.CreateUserAsync(userService.CreateUserSource(username, lockSecret: lockSecret), default);
      // Token and cookie secret are further fresh values from NewSecret, encoded the same way as
      // the lock secret.
      var user = await userService.UnlockUserAsync(userService.CreateUserSource(username,
        password: password,
        token: Encryption.EncodeLockSecret(NewSecret()),
        cookieSecret: Encryption.EncodeLockSecret(NewSecret()),
        lockSecret: lockSecret));

      var serverRoles = scope.Resolve<ServerRoleDatabase>();
      // Only these two operations are granted; Authorizer allows an operation when any of the
      // user's roles names it.
      foreach (var operation in new[] { Operation.EditSettings, Operation.CreateSetup })
        await serverRoles.AddServerRoleAsync(new ServerRole { UserId = user.UserId, Operation = operation }, default);
      ApplicationLog.WriteInfo($"Administrator {username} created.");
    }

    private static string NewSecret()
    {
      // 32 random bytes as 64 upper-case hex characters.
      return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }
  }
}
