using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Setup
{
  /// <summary>
  /// The tracker settings file of the new setup page; "_override" tells the tracker whether its
  /// user may change these settings.
  /// </summary>
  public class DeploymentFileDto : DeploymentFileBase
  {
    public string _override { get; set; }
  }
}
