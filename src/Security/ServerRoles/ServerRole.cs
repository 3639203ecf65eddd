namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
  /// <summary>
  /// Grants one operation to one user.
  /// </summary>
  public class ServerRole
  {
    public int Id { get; set; }
    public int UserId { get; set; }
    public Operation Operation { get; set; }
  }
}
