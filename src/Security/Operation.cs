namespace Oblatix.ManicTime.Server.Security
{
  public enum Operation
  {
    EditSettings,
    CreateSetup,
    /// <summary>
    /// Held by users who may look but not change what the server stores.
    /// </summary>
    ModifyNotAllowed
  }
}
