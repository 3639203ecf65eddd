namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
  /// <summary>
  /// The form of the new setup page.
  /// </summary>
  public class SetupPostViewModel
  {
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }
    public string ServerUrl { get; set; }
    public string ClientUsername { get; set; }
    public string ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
  }
}
