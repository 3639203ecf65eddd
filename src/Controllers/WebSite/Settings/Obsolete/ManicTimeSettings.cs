/*
 * Plain property bag with one section object per settings area; nothing here sets defaults, so a
 * section never assigned stays null when the file is written.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
  /// <summary>
  /// The XML settings file that the obsolete setup page gives to trackers.
  /// </summary>
  public class ManicTimeSettings
  {
    public PathsSettings Paths { get; set; }
    public SettingsServer Server { get; set; }
    public DatabaseSettings Database { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
    public GeneralSettings General { get; set; }
    public LicensingSettings Licensing { get; set; }
    public ScreenshotsSettings Screenshots { get; set; }
    public TrackingSettings Tracking { get; set; }
    public ManicTimeSettingsUpgrade Upgrade { get; set; }
  }

  /// <summary>
  /// Holds only the flag for whether trackers check for upgrades.
  /// </summary>
  public class ManicTimeSettingsUpgrade
  {
    public bool Check { get; set; }
  }
}
