using System;

namespace Oblatix.ManicTime.Server.Licensing
{
  /// <summary>
  /// What the licence page is told of a check: an error message, or the free-upgrade date.
  /// </summary>
  public class LicenseCheckResult
  {
    public static readonly LicenseCheckResult Null = new(null, null);
    public static readonly LicenseCheckResult InvalidLicenseKey = new("Invalid license key.", null);

    public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate)
    {
      ErrorMessage = errorMessage;
      FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
    }

    public string ErrorMessage { get; }

    public DateTime? FreeUpgradeExpirationDate { get; }
  }
}
