/*
 * Holds the user, environment, screenshot time and sequence of one screenshot record, filled in
 * through a static factory.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
  public class ScreenshotDocumentsResource
  {
    public string? OpenIdConnectUserId { get; set; }
    public string? EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence {get; set; }
    
    /// <summary>
    /// Copies its four arguments straight into the properties without checking any of them, so a
    /// null passes through as given.
    /// </summary>
    public static ScreenshotDocumentsResource Create(
      string? openIdConnectUserId,
      string environmentId, 
      DateTimeOffset screenshotTime,
      long sequence)
    {
      return new ScreenshotDocumentsResource
      {
        OpenIdConnectUserId = openIdConnectUserId,
        EnvironmentId = environmentId,
        ScreenshotTime = screenshotTime,
        Sequence = sequence
      };
    }
  }
}
