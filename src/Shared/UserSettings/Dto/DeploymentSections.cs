using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto
{
  public class DatabaseSettings
  {
    public string Password { get; set; }
  }

  public class PrivacyAndNotificationsSettings
  {
    public bool? ShowTrayIcon { get; set; }
    public bool ComingFromAwayNotification { get; set; }
  }

  public class GeneralSettings
  {
    public bool AllowEdit { get; set; }
  }

  public class AutomaticVersionCheckSettings
  {
    public bool Enabled { get; set; }
  }

  public class ScreenshotsSettings
  {
    public bool EnableScreenshots { get; set; }
  }

  public class TrackingSettings
  {
    public bool TrackPrivateBrowsing { get; set; }
    public int AwayWhenInactiveFor { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public TrackingScheduleDto Schedule { get; set; }
    public TrackingListsDto TrackingLists { get; set; }
  }

  /// <summary>
  /// A timeline that the tracker publishes; Home "server" keeps it on the server.
  /// </summary>
  public class SettingsServerTimelineDto
  {
    public string Home { get; set; }
    public string SchemaName { get; set; }
  }

  public class TrackingScheduleDto
  {
    public Day[] Days { get; set; }
  }

  /// <summary>
  /// Processes and web sites to track only (white list) or to leave out (black list).
  /// </summary>
  public class TrackingListsDto
  {
    public bool IncludeChildProcesses { get; set; }
    public string[] ProcessWhitelist { get; set; }
    public string[] ProcessBlacklist { get; set; }
    public string[] WebsiteWhitelist { get; set; }
    public string[] WebsiteBlacklist { get; set; }
  }
}
