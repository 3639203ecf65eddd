/*
 * Wraps one nullable location string, the only value this object carries.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
  public class ScreenshotLocationResponse
  {
    public string? Location { get; set; }
  }
}
