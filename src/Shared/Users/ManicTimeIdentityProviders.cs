namespace Oblatix.ManicTime.Shared.Users
{
  /// <summary>
  /// The user types: local accounts of the server and Windows accounts.
  /// </summary>
  public static class ManicTimeIdentityProviders
  {
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
  }
}
