/*
 * Tests server parts directly rather than through HTTP: the telemetry sampling processor, the
 * settings scope accessor across async flows, layered settings and their persistence across a
 * restart, Windows user name lookup, and the shared report resources and table. Collector records
 * every telemetry item passed on, and CancelOnLog cancels its token on any log call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTimeServer.Controllers;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Server.Tests
{
  [Collection("server")]
  public class PartsTests
  {
    private readonly ServerFixture _server;

    public PartsTests(ServerFixture server)
    {
      _server = server;
    }

    private class Collector : ITelemetryProcessor
    {
      public List<ITelemetry> Items { get; } = new();

      public void Process(ITelemetry item) => Items.Add(item);
    }

    private class CancelOnLog : ILogger
    {
      public CancellationTokenSource Source { get; } = new();

      public IDisposable BeginScope<TState>(TState state) => null;

      public bool IsEnabled(LogLevel logLevel) => true;

      /// <summary>
      /// Cancelling an already cancelled source does nothing, so repeated log calls are harmless.
      /// </summary>
      public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Source.Cancel();
    }

    [Fact]
    public void SamplingKeepsSevereTracesAndExcludedCategories()
    {
      var next = new Collector();
      // Items in the listed categories and traces at Error or above get 100 percent sampling;
      // other items keep their default.
      var processor = new ExtendedSamplingTelemetryProcessor(next, new[] { "Microsoft" }, SeverityLevel.Error);
      var error = new TraceTelemetry("e", SeverityLevel.Error);
      var info = new TraceTelemetry("i", SeverityLevel.Information);
      var noSeverity = new TraceTelemetry("n");
      var category = new RequestTelemetry();
      // The lower-case prefix still matches the excluded Microsoft category, so the category test
      // ignores case.
      category.Properties["CategoryName"] = "microsoft.AspNetCore.Hosting";
      var otherCategory = new RequestTelemetry();
      otherCategory.Properties["CategoryName"] = "Billing";
      foreach (var item in new ITelemetry[] { error, info, noSeverity, category, otherCategory })
        processor.Process(item);

      Assert.Equal(5, next.Items.Count);
      // Nothing is dropped: all five items reach the next processor, with 100 on the error trace
      // and the excluded category and null on the other three.
      Assert.Equal(new double?[] { 100, null, null, 100, null }, next.Items.Select(i => ((ISupportSampling)i).SamplingPercentage));
    }

    [Fact]
    public async Task EachRequestFlowKeepsItsOwnScopes()
    {
      var accessor = new ServerSettingsScopesAccessor();
      async Task<SettingsScope[]> Request(SettingsScope[] scopes)
      {
        // Each Task.Run starts its own async flow, so each reads back its own value even after the
        // delay lets the other run.
        accessor.Scopes = scopes;
        await Task.Delay(20);
        return accessor.Scopes;
      }
      SettingsScope[] first = { new("User", "1") }, second = { new("User", "2") };
      var requests = new[] { Task.Run(() => Request(first)), Task.Run(() => Request(second)) };
      Assert.Equal(new[] { first, second }, await Task.WhenAll(requests));

      var release = new TaskCompletionSource();
      // The background task starts while first is set and reads only after the outer flow sets
      // null; it sees null, so clearing the scopes at the end of a request also clears them for
      // work the request left running.
      var seenAfterTheRequest = await Task.Run(async () =>
      {
        accessor.Scopes = first;
        var background = Task.Run(async () =>
        {
          await release.Task;
          return accessor.Scopes;
        });
        accessor.Scopes = null;
        release.SetResult();
        return await background;
      });
      Assert.Null(seenAfterTheRequest);
    }

    [Fact]
    public async Task SettingsMergeScopesInOrderAndKeepOnlyCommittedChanges()
    {
      var settings = _server.Get<GlobalAppSettings>();
      var user = new SettingsScope("User", "merge");
      using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
      {
        // Global gets color blue and size 1; the user scope then overrides only color.
        updater.Set("merge", new { color = "blue", size = 1 });
        await updater.CommitAsync();
      }
      using (var updater = await settings.GetUpdaterAsync(new[] { SettingsScope.Global, user }, null, default))
      {
        updater.Set("merge", new { color = "red" });
        await updater.CommitAsync();
      }
      using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        updater.Set("merge", new { color = "green", size = 2 });

      var merged = settings.GetSnapshot(new[] { SettingsScope.Global, user });
      // With Global then user, red from the user scope wins and size 1 falls through from Global,
      // so later scopes override earlier ones key by key.
      Assert.Equal(("red", 1), (merged.Get<string>("merge.color"), merged.Get<int>("merge.size")));
      // In the reverse order Global is applied last and wins, giving blue.
      Assert.Equal("blue", settings.GetSnapshot(new[] { user, SettingsScope.Global }).Get<string>("merge.color"));
      // A missing key reads as null rather than throwing.
      Assert.Null(settings.GetSnapshot().Get<string>("merge.missing"));

      // A second host on the same data folder reads blue, so committed settings persist and the
      // uncommitted green was never saved.
      using var restarted = new ServerFixture().WithWebHostBuilder(b => b.UseSetting("DataFolder", _server.DataFolder));
      restarted.CreateClient();
      Assert.Equal("blue", restarted.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<string>("merge.color"));
    }

    [Fact]
    public async Task WindowsUserNamesComeFromTheDirectory()
    {
      // The fake directory knows this security id, but the stored name is an older one and the
      // display name starts empty.
      var stored = (await _server.Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-5", @"DOM\eve.old"), default)).ServerUser;
      Assert.Equal("", stored.DisplayName);
      await _server.Users.UpdateNameFromActiveDirectory(stored, default);
      var updated = (await _server.Users.GetAsync(new WindowsUser("S-1-5-21-5", null), default));
      // The update takes the directory's current name and builds the display name from the
      // finder's callback, Eve followed by the sid.
      Assert.Equal((@"DOM\eve", "Eve S-1-5-21-5"), (updated.Username, updated.DisplayName));

      // The directory lookup fails here and logs the failure, which cancels the token while it runs.
      var log = ApplicationLog.Logger;
      var cancelOnLog = new CancelOnLog();
      // The static logger is swapped and restored in finally, so other tests see the original
      // logger even if the assertion fails.
      ApplicationLog.Logger = cancelOnLog;
      try
      {
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new WindowsUserFinder().GetDisplayNameAsync("S-1-5-21-5", cancelOnLog.Source.Token));
      }
      finally
      {
        ApplicationLog.Logger = log;
      }
    }

    [Fact]
    public void SharedReportResourcesAndTheTableTellTheirData()
    {
      var tags = new[] { "a, b" };
      var resource = SharedReportResource.Create(new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = tags, BillableFilterType = 2 });
      Assert.Equal((3, "h", "n", 2), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
      // Assert.Same shows the tag array is kept by reference, not copied.
      Assert.Same(tags, resource.TagCombinations);
      var time = DateTimeOffset.UtcNow;
      var screenshot = ScreenshotDocumentsResource.Create(null, "env", time, 7);
      Assert.Equal(("env", time, 7L), (screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));

      // The last constructor argument is the group's completeness flag.
      SharedReportTableGroupViewModel Group(bool complete) => new(DateTime.Today, new SharedReportTableGroupItemViewModel[0], 1, complete);
      var table = new SharedReportTableViewModel();
      // With no groups the table counts as complete.
      Assert.True(table.IsComplete);
      table.Groups = new[] { Group(false), Group(true) };
      // Only the last group decides: complete last gives true after an incomplete one, and
      // incomplete last gives false.
      Assert.True(table.IsComplete);
      table.Groups = new[] { Group(true), Group(false) };
      Assert.False(table.IsComplete);
    }
  }
}
