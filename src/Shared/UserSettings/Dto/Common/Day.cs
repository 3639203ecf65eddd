namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common
{
  /// <summary>
  /// A week day and the times of that day when tracking is on.
  /// </summary>
  public class Day
  {
    public Day()
    {
    }

    public Day(int dayOfWeek, TrackingEnabledDto[] trackingEnabled)
    {
      DayOfWeek = dayOfWeek;
      TrackingEnabled = trackingEnabled;
    }

    public int DayOfWeek { get; set; }

    public TrackingEnabledDto[] TrackingEnabled { get; set; }
  }

  /// <summary>
  /// Tracking is on from one time of day ("hh:mm") to another.
  /// </summary>
  public class TrackingEnabledDto
  {
    public TrackingEnabledDto()
    {
    }

    public TrackingEnabledDto(string from, string to)
    {
      From = from;
      To = to;
    }

    public string From { get; set; }

    public string To { get; set; }
  }
}
