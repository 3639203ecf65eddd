using System;

namespace Oblatix.ManicTime.Server.Licensing
{
  /// <summary>
  /// Checks licence keys.
  /// </summary>
  public interface ILicenseProviderImplementation
  {
    LicenseKeyCheck CheckLicenseKey(string licenseName, string licenseKey);
  }

  /// <summary>
  /// A key check: whether the key is valid, and until when it gets free upgrades.
  /// </summary>
  public record LicenseKeyCheck(bool Success, DateTime? ExpirationDate);
}
