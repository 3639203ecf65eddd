using System.IO;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Licensing
{
  /// <summary>
  /// The licence that the licence provider checks against, saved as license.txt in the data folder
  /// that the start hands over.
  /// </summary>
  public static class LicenseConfiguration
  {
    public static string DataFolder { get; set; }

    public static string License { get; private set; }

    public static void ApplyLicenseSettings(LicensingSettings licensingSettings)
    {
      License = licensingSettings?.License;
    }

    public static void SaveLicenseSettings(LicensingSettings licensingSettings)
    {
      ApplyLicenseSettings(licensingSettings);
      File.WriteAllText(Path.Combine(DataFolder, "license.txt"), License ?? "");
    }
  }
}
