using System.Xml.Serialization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.AppSettings
{
  /// <summary>
  /// What the new and the obsolete setup page both write into the deployment file.
  /// </summary>
  public abstract class DeploymentFileBase
  {
    public PathsSettings Paths { get; set; }

    public SettingsServer Server { get; set; }
  }

  public class PathsSettings
  {
    public string DataDir { get; set; }
  }

  /// <summary>
  /// The server that trackers publish to, and the account they use.
  /// </summary>
  public class SettingsServer
  {
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
    [XmlArrayItem("Timeline")]
    public SettingsServerTimelineDto[] Timelines { get; set; }
    public bool? PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    public string ApproveTagsType { get; set; }

    /// <summary>
    /// The setup page's option for loading tags from the server, as the setting's value.
    /// </summary>
    public static string ApprovedTagTypeMapper(string option)
    {
      return option switch
      {
        "all" => "All",
        "approved" => "OnlyApproved",
        _ => null
      };
    }
  }

  /// <summary>
  /// The obsolete setup's deployment file; a new file has all the sections the page writes into.
  /// </summary>
  public class JsonDeploymentFile : DeploymentFileBase
  {
    public DatabaseSettings Database { get; set; }
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();

    /// <summary>
    /// The XML settings file with every section of the deployment file.
    /// </summary>
    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile file)
    {
      return new ManicTimeSettings
      {
        Paths = file.Paths,
        Server = file.Server,
        Database = file.Database,
        PrivacyAndNotifications = file.PrivacyAndNotifications,
        General = file.General,
        Licensing = file.Licensing,
        Screenshots = file.Screenshots,
        Tracking = file.Tracking,
        Upgrade = new ManicTimeSettingsUpgrade { Check = file.AutomaticVersionCheck?.Enabled ?? false }
      };
    }
  }

  /// <summary>
  /// Passwords of a deployment file. A blank password counts as none, so it never stands in for a
  /// stored one; what is sent to the setup page carries no password at all.
  /// </summary>
  public static class DeploymentFilePasswords
  {
    /// <summary>
    /// Drops the blank passwords, or every password when all is true. A null file stays null.
    /// </summary>
    public static void StripPasswords(this DeploymentFileBase file, bool all)
    {
      if (file?.Server != null && (all || string.IsNullOrEmpty(file.Server.Password)))
        file.Server.Password = null;
      if (file is JsonDeploymentFile { Database: not null } jsonFile && (all || string.IsNullOrEmpty(jsonFile.Database.Password)))
        jsonFile.Database.Password = null;
    }

    public static void AssertIfLocked(this DeploymentFileBase file, bool stripAllPasswords = false)
    {
      file.StripPasswords(stripAllPasswords);
    }

    public static void MergePasswords(this JsonDeploymentFile file)
    {
      file.StripPasswords(false);
    }
  }
}
