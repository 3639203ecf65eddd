using System.Collections.Generic;
using Oblatix.ManicTime.Shared.AppSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Settings
{
  public enum CustomWorkTimeScope
  {
    Global,
    Team,
    User
  }

  /// <summary>
  /// A custom work time for the whole server, a team or a user; the fields this class doesn't name
  /// are kept as they were stored.
  /// </summary>
  public class CustomWorkTime
  {
    public CustomWorkTimeScope Scope { get; set; }

    public int? UserId { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
  }

  public static class CustomWorkTimeSettingsExtensions
  {
    private const string CustomWorkTimesKey = "workTimeCustomWorkTimes";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this AppSettingsReader settings)
    {
      return settings.Get<List<CustomWorkTime>>(CustomWorkTimesKey) ?? new List<CustomWorkTime>();
    }

    public static void SetWorkTimeCustomWorkTime(this AppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes)
    {
      updater.Set(CustomWorkTimesKey, customWorkTimes);
    }
  }
}
