// Stand-in for the outside licence key provider library, which can't be had here. It refuses every
// key: no key, setting or date passes it.
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Services;

namespace Oblatix.ManicTime.Stubs
{
  [Service(typeof(ILicenseProviderImplementation))]
  public class LicenseKeyProvider : ILicenseProviderImplementation
  {
    public LicenseKeyCheck CheckLicenseKey(string licenseName, string licenseKey)
    {
      return new LicenseKeyCheck(false, null);
    }
  }
}
