namespace Oblatix.ManicTime.Shared.Users
{
  /// <summary>
  /// Existed is false when the user was just created.
  /// </summary>
  public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);
}
